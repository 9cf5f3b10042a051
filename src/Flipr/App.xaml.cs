using System.IO;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Threading;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Flipr;

public partial class App : Application
{
    const string MutexName = @"Local\GalvaVan.Flipr";
    static readonly string PipeName = "Flipr-" + Environment.UserName;

    Mutex? mutex;
    MainWindow? window;

    public static string LogFile => Path.Combine(EpicEnv.Real().DataDir, "flipr.log");

    public static void Log(string what, Exception ex)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
            if (File.Exists(LogFile) && new FileInfo(LogFile).Length > 512 * 1024) File.Delete(LogFile);   // log, don't grow forever
            File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {what}: {ex}\r\n\r\n");
        }
        catch { }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        bool headless = args.Length >= 1 && args[0] is "--selftest" or "--preview" or "--diag" or "--linkcheck" or "--remove-shortcuts";
        DispatcherUnhandledException += (_, ex) =>
        {
            Log("crash", ex.Exception);
            ex.Handled = true;
            if (headless) Shutdown(3);
            else MessageBox.Show($"Something went wrong: {ex.Exception.Message}", "Flipr", MessageBoxButton.OK, MessageBoxImage.Error);
        };

        if (headless)
        {
            int code;
            try
            {
                code = args[0] == "--remove-shortcuts" ? RemoveShortcuts()
                    : args.Length < 2 ? 2
                    : args[0] == "--diag" ? Diag(args[1])
                    : args[0] == "--linkcheck" ? LinkCheck(args[1])
                    : args[0] == "--selftest" ? SelfTest.Run(args[1])
                    : SelfTest.Preview(args[1]);
            }
            catch (Exception ex) { Log(args[0], ex); code = 3; }
            Shutdown(code);
            return;
        }

        Shell.UseFliprTaskbarIcon();

        if (args.Length >= 2 && args[0] == "--switch" && !RunShortcut(args[1], Arg("--play"), Arg("--epic")))
        { Shutdown(); return; }

        mutex = new Mutex(true, MutexName, out bool created);
        if (!created)
        {
            // Already running. Ask it to come forward and stop.
            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                pipe.Connect(1500);
                var msg = System.Text.Encoding.UTF8.GetBytes("show");
                pipe.Write(msg, 0, msg.Length);
            }
            catch { }
            Shutdown();
            return;
        }

        window = new MainWindow(new Switcher(EpicEnv.Real()));
        window.Closed += (_, _) => Shutdown();
        window.Show();
        ListenForOtherInstances();

        string? Arg(string name)
        {
            int i = Array.IndexOf(args, name);
            return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
        }
    }

    /// <summary>Removes the shortcuts that point at this copy of the program.</summary>
    static int RemoveShortcuts()
    {
        string self = Environment.ProcessPath ?? "";
        foreach (var sc in Shell.FliprShortcuts())
        {
            var t = Shell.ReadShortcut(sc.Path);
            if (!string.Equals(Path.GetFullPath(t?.Target ?? ""), Path.GetFullPath(self), StringComparison.OrdinalIgnoreCase)) continue;
            try { File.Delete(sc.Path); } catch (Exception ex) { Log("remove shortcuts", ex); }
        }
        return 0;
    }

    static int LinkCheck(string outFile)
    {
        string from = Shell.LaunchedFromShortcut() ?? "(none) " + Shell.RawStartupInfo();
        File.WriteAllText(outFile, from);
        return 0;
    }

    static int Diag(string accountId)
    {
        var env = EpicEnv.Real();
        string path = Path.Combine(env.DataDir, "accounts.json");
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{DateTime.Now:HH:mm:ss} diag for {accountId}");
        sb.AppendLine($"exe: {Environment.ProcessPath}  cwd: {Environment.CurrentDirectory}  user: {Environment.UserName}  admin: {new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator)}");
        sb.AppendLine($"data dir: {env.DataDir}  accounts.json exists: {File.Exists(path)}");
        try { sb.AppendLine("raw: " + File.ReadAllText(path).Replace("\r", "").Replace("\n", " ")); }
        catch (Exception ex) { sb.AppendLine("raw read failed: " + ex.GetType().Name + " " + ex.Message); }
        var sw = new Switcher(env);
        sb.AppendLine($"accounts loaded: {sw.Settings.Accounts.Count} -> {string.Join(", ", sw.Settings.Accounts.Select(a => a.Id + "=" + a.Name))}");
        sb.AppendLine($"match: {sw.Settings.Accounts.Any(a => a.Id == accountId)}");
        File.WriteAllText(Path.Combine(env.DataDir, "flipr-diag.txt"), sb.ToString());
        return 0;
    }

    static bool RunShortcut(string accountId, string? appName, string? epicId)
    {
        try
        {
            var sw = new Switcher(EpicEnv.Real());
            string? shortcut = Shell.LaunchedFromShortcut();
            string? bakedName = shortcut == null ? null : Shell.NameInShortcut(shortcut);
            var acc = sw.FindForShortcut(accountId, epicId, bakedName);
            if (acc == null)
            {
                // The settings file is written by the running Flipr; a shortcut
                // from the moment of a save can beat that write to the disk.
                System.Threading.Thread.Sleep(700);
                sw.Reload();
                acc = sw.FindForShortcut(accountId, epicId, bakedName);
            }
            if (acc == null)
            {
                try { Diag(accountId); } catch { }
                string what = bakedName == null ? "the account this shortcut was made for" : $"\"{bakedName}\"";
                var msg = $"Flipr can't find {what}. It was probably removed from Flipr, or added again under a different name.\n\n"
                        + $"Open Flipr? Pick the account there and press Shortcut to make a new one.";
                return MessageBox.Show(msg, "Flipr", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes;
            }
            // The shortcut named an id that no longer matches: point it at the account that was found.
            if (shortcut != null && acc.Id != accountId)
                Shell.UpdateShortcutArgs(shortcut, Shell.ShortcutArgs(acc, appName));
            Game? game = null;
            if (appName != null) game = sw.Games().FirstOrDefault(g => g.AppName == appName) ?? throw new FliprException("That game isn't installed any more, so this shortcut can't start it.");
            sw.SwitchTo(acc, game);
            return false;
        }
        catch (FliprException ex)
        {
            MessageBox.Show(ex.Message, "Flipr", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Log("shortcut", ex);
            MessageBox.Show($"Couldn't switch: {ex.Message}", "Flipr", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        return false;
    }

    void ListenForOtherInstances()
    {
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1);
                    server.WaitForConnection();
                    var buf = new byte[64];
                    server.Read(buf, 0, buf.Length);
                    Dispatcher.BeginInvoke(() =>
                    {
                        window?.BringToFront();
                    });
                }
                catch { Thread.Sleep(500); }
            }
        }) { IsBackground = true, Name = "Flipr pipe" }.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        mutex?.Dispose();
        base.OnExit(e);
    }
}
