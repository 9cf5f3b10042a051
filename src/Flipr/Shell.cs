using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Flipr;

/// <summary>What Flipr asks of the Windows shell: desktop shortcuts, the shortcut that started it,
/// file icons, and its own place on the taskbar.</summary>
public static class Shell
{
    public sealed record FliprShortcut(string Path, string AccountId, string? AppName, string? EpicId);

    const int STARTF_TITLEISLINKNAME = 0x800;
    static readonly Regex SwitchArgs = new(@"^\s*--switch\s+(?<id>\S+)(?:\s+--play\s+(?:""(?<app>[^""]*)""|(?<app>\S+)))?(?:\s+--epic\s+(?<epic>\S+))?");

    /// <summary>Flipr's own taskbar identity, so that a Flipr started from a game's shortcut shows as Flipr.</summary>
    public static void UseFliprTaskbarIcon() => _ = SetCurrentProcessExplicitAppUserModelID("GalvaVan.Flipr");

    /// <summary>Writes a .lnk file; an empty icon means the target's own.</summary>
    public static void CreateShortcut(string path, string target, string args, string icon, string description) =>
        WithLink(null, link =>
        {
            link.SetPath(target);
            link.SetArguments(args);
            link.SetDescription(description);
            if (icon.Length > 0) link.SetIconLocation(icon, 0);
            ((IPersistFile)link).Save(path, true);
            return true;
        });

    /// <summary>A link's target and arguments; null when it can't be read.</summary>
    public static (string Target, string Args)? ReadShortcut(string path)
    {
        try
        {
            return WithLink(path, link =>
            {
                var target = new StringBuilder(1024);
                var args = new StringBuilder(4096);
                link.GetPath(target, target.Capacity, IntPtr.Zero, 0);
                link.GetArguments(args, args.Capacity);
                return (target.ToString(), args.ToString());
            });
        }
        catch { return null; }
    }

    /// <summary>Changes just the arguments of a link, saved in place.</summary>
    public static bool UpdateShortcutArgs(string path, string args)
    {
        try
        {
            return WithLink(path, link =>
            {
                link.SetArguments(args);
                ((IPersistFile)link).Save(path, true);
                return true;
            });
        }
        catch (Exception ex) { App.Log("update shortcut", ex); return false; }
    }

    /// <summary>The links in dir (the user's desktop) that start Flipr.exe with --switch.</summary>
    public static List<FliprShortcut> FliprShortcuts(string? dir = null)
    {
        dir ??= Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var list = new List<FliprShortcut>();
        if (!Directory.Exists(dir)) return list;
        foreach (var file in Directory.EnumerateFiles(dir, "*.lnk"))
        {
            if (ReadShortcut(file) is not var (target, args)) continue;
            var m = SwitchArgs.Match(args);
            if (!m.Success || !string.Equals(Path.GetFileName(target), "Flipr.exe", StringComparison.OrdinalIgnoreCase)) continue;
            list.Add(new FliprShortcut(file, m.Groups["id"].Value,
                m.Groups["app"].Success ? m.Groups["app"].Value : null, m.Groups["epic"].Success ? m.Groups["epic"].Value : null));
        }
        return list;
    }

    public static string ShortcutArgs(Account account, string? appName) =>
        $"--switch {account.Id}"
        + (appName == null ? "" : $" --play \"{appName}\"")
        + (string.IsNullOrEmpty(account.EpicId) ? "" : $" --epic {account.EpicId}");

    /// <summary>The account name in the last parentheses of a link's file name: "Fortnite (Main).lnk" gives "Main".</summary>
    public static string? NameInShortcut(string path)
    {
        var m = Regex.Match(Path.GetFileNameWithoutExtension(path), @"\(([^()]*)\)[^()]*$");
        return m.Success ? m.Groups[1].Value : null;
    }

    public static string SafeFileName(string name) => string.Concat(name.Where(c => !Path.GetInvalidFileNameChars().Contains(c)));

    /// <summary>The .lnk file that Windows started this process from, if it was one.</summary>
    public static string? LaunchedFromShortcut()
    {
        var (flags, title) = StartupInfo();
        return (flags & STARTF_TITLEISLINKNAME) != 0 && title.Length > 0 ? title : null;
    }

    public static string RawStartupInfo()
    {
        var (flags, title) = StartupInfo();
        return $"flags=0x{flags:X} title={title}";
    }

    /// <summary>A file's icon of about that size; null when the file is missing or has none.</summary>
    public static BitmapSource? FileIcon(string path, int size)
    {
        if (!File.Exists(path) || SHDefExtractIconW(path, 0, 0, out var icon, IntPtr.Zero, (uint)size) != 0 || icon == IntPtr.Zero) return null;
        try
        {
            var bitmap = Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            bitmap.Freeze();
            return bitmap;
        }
        finally { DestroyIcon(icon); }
    }

    static (int Flags, string Title) StartupInfo()
    {
        GetStartupInfoW(out var info);
        return (info.dwFlags, Marshal.PtrToStringUni(info.lpTitle) ?? "");
    }

    /// <summary>Uses a new shell link object, loaded from path when there is one.</summary>
    static T WithLink<T>(string? path, Func<IShellLinkW, T> use)
    {
        var link = (IShellLinkW)new ShellLink();
        try
        {
            if (path != null) ((IPersistFile)link).Load(path, 0);
            return use(link);
        }
        finally { Marshal.ReleaseComObject(link); }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHDefExtractIconW(string iconFile, int index, uint flags, out IntPtr large, IntPtr small, uint size);

    [DllImport("user32.dll")]
    static extern bool DestroyIcon(IntPtr icon);

    [DllImport("kernel32.dll")]
    static extern void GetStartupInfoW(out STARTUPINFOW info);

    [StructLayout(LayoutKind.Sequential)]
    struct STARTUPINFOW
    {
        public int cb;
        public IntPtr lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink { }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int size);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int size);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int size, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved);
        void Resolve(IntPtr hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
