using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flipr;

/// <summary>Where the launcher and Flipr keep their files, and how the
/// launcher's processes and running games are found.</summary>
public sealed class EpicEnv
{
    static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public required string LauncherSaved { get; init; }      // Config\Windows\GameUserSettings.ini lives here
    public required string ManifestsDir { get; init; }       // *.item, one per installed game
    public required string RegistryPath { get; init; }
    public required string DataDir { get; init; }
    public required string OldProfilesDir { get; init; }

    public Func<bool> LauncherRunning { get; init; } = () => false;

    /// <summary>The name of the game that is running, if any.</summary>
    public Func<IReadOnlyList<Game>, string?> RunningGame { get; init; } = _ => null;

    /// <summary>Closes the launcher and waits until it is gone.</summary>
    public Action CloseLauncher { get; init; } = () => { };

    public Action<string> Open { get; init; } = _ => { };

    static readonly string[] LauncherNames = ["EpicGamesLauncher", "EpicWebHelper"];

    public static EpicEnv Real()
    {
        return new EpicEnv
        {
            LauncherSaved = Path.Combine(Local, "EpicGamesLauncher", "Saved"),
            ManifestsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests"),
            RegistryPath = @"Software\Epic Games\Unreal Engine\Identifiers",
            DataDir = Path.Combine(Local, "Flipr"),
            OldProfilesDir = Path.Combine(Local, "EpicProfiles"),
            LauncherRunning = () => LauncherProcesses().Length > 0,
            CloseLauncher = CloseRealLauncher,
            Open = url =>
            {
                var psi = new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true };
                System.Diagnostics.Process.Start(psi)?.Dispose();
            },
            RunningGame = FindRunningGame,
        };
    }

    static System.Diagnostics.Process[] LauncherProcesses() =>
        LauncherNames.SelectMany(System.Diagnostics.Process.GetProcessesByName).ToArray();

    static void CloseRealLauncher()
    {
        foreach (var p in LauncherProcesses()) using (p) { try { p.Kill(entireProcessTree: true); } catch { } }
        var until = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < until)
        {
            var p = LauncherProcesses();
            bool gone = p.Length == 0;
            foreach (var x in p) x.Dispose();
            if (gone) { Thread.Sleep(400); return; }
            Thread.Sleep(200);
        }
        throw new FliprException("Epic Games didn't close. Right-click its icon near the clock, choose Exit, then try again.");
    }

    static readonly Dictionary<string, string> KnownGameProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        ["FortniteClient-Win64-Shipping"] = "Fortnite",
        ["FortniteClient-Win64-Shipping_EAC_EOS"] = "Fortnite",
        ["FortniteLauncher"] = "Fortnite",
        ["RocketLeague"] = "Rocket League",
        ["VALORANT-Win64-Shipping"] = "VALORANT",
        ["FallGuys_client_game"] = "Fall Guys",
        ["GTA5"] = "Grand Theft Auto V",
    };

    static string? FindRunningGame(IReadOnlyList<Game> games)
    {
        foreach (var p in System.Diagnostics.Process.GetProcesses()) using (p)
        {
            // Known process names are checked first; otherwise the process's
            // file is matched against each game's install folder.
            if (KnownGameProcesses.TryGetValue(p.ProcessName, out var known)) return known;

            string? path = null;
            try { path = p.MainModule?.FileName; } catch { }
            if (path == null) continue;

            foreach (var g in games)
            {
                string dir = g.InstallDir.TrimEnd('\\', '/') + @"\";
                if (dir.Length > 4 && path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) return g.Name;
            }
        }
        return null;
    }
}
