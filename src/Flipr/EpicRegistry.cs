using Microsoft.Win32;

namespace Flipr;

/// <summary>The launcher's account id in HKCU. Its other values there (the machine id) are never touched.</summary>
public static class EpicRegistry
{
    public static string AccountId(string path)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path);
        return key?.GetValue("AccountId") as string ?? "";
    }

    public static void SetAccountId(string path, string id)
    {
        using var key = Registry.CurrentUser.CreateSubKey(path);
        key.SetValue("AccountId", id);
    }
}
