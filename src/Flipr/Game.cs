using System.IO;
using System.Text;
using System.Text.Json;

namespace Flipr;

/// <summary>Epic's .item file for one install: the namespace and item id a
/// shortcut needs to start it, the way the Library page's Play button does.</summary>
public sealed record Game(string Name, string AppName, string Namespace, string ItemId, string InstallDir, string Exe)
{
    public string ExePath => Path.Combine(InstallDir, Exe.Replace('/', '\\'));

    public string LaunchUrl =>
        "com.epicgames.launcher://apps/" + Uri.EscapeDataString(Namespace) + "%3A" + Uri.EscapeDataString(ItemId) + "%3A" + Uri.EscapeDataString(AppName) +
        "?action=launch&silent=true";

    public static List<Game> Scan(string manifestsDir)
    {
        var list = new List<Game>();
        if (!Directory.Exists(manifestsDir)) return list;
        foreach (var file in Directory.EnumerateFiles(manifestsDir, "*.item"))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file, Encoding.UTF8));
                var root = doc.RootElement;
                string Text(string k) => root.TryGetProperty(k, out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "";
                bool Bool(string k) => root.TryGetProperty(k, out var x) && x.ValueKind == JsonValueKind.True;

                var g = new Game(Clean(Text("DisplayName")), Text("AppName"), Text("CatalogNamespace"), Text("CatalogItemId"), Text("InstallLocation"), Text("LaunchExecutable"));
                if (Bool("bIsIncompleteInstall") || g.AppName.Length == 0 || g.Namespace.Length == 0 || g.ItemId.Length == 0) continue;
                if (g.AppName.StartsWith("UE_", StringComparison.OrdinalIgnoreCase)) continue;   // the engine itself
                if (!Directory.Exists(g.InstallDir)) continue;
                if (list.Any(x => x.AppName == g.AppName)) continue;
                list.Add(g with { Name = g.Name.Length > 0 ? g.Name : g.AppName });
            }
            catch { }
        }
        return list.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    static string Clean(string name) => name.Replace("®", "").Replace("™", "").Trim();
}
