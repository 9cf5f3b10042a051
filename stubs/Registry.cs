// Stand-in, for the test build only, for Windows' registry (Microsoft.Win32.Registry and RegistryKey),
// which throws on Linux. Only the members EpicRegistry calls; keys and values are kept in memory for the
// life of the process.
namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new();
}

public sealed class RegistryKey : IDisposable
{
    static readonly object Gate = new();
    readonly Dictionary<string, RegistryKey> keys = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, object> values = new(StringComparer.OrdinalIgnoreCase);

    public RegistryKey? OpenSubKey(string path) => Walk(path, create: false);

    public RegistryKey CreateSubKey(string path) => Walk(path, create: true)!;

    public object? GetValue(string name)
    {
        lock (Gate) return values.GetValueOrDefault(name);
    }

    public void SetValue(string name, object value)
    {
        lock (Gate) values[name] = value;
    }

    public void Dispose() { }

    RegistryKey? Walk(string path, bool create)
    {
        lock (Gate)
        {
            var key = this;
            foreach (var part in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!key.keys.TryGetValue(part, out var sub))
                {
                    if (!create) return null;
                    key.keys[part] = sub = new RegistryKey();
                }
                key = sub;
            }
            return key;
        }
    }
}
