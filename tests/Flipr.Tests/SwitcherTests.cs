using System.Text;

namespace Flipr.Tests;

/// <summary>The switching core through new Switcher(env), on a launcher of temporary folders
/// with its own registry path and hooks, as SelfTest.Run builds it.</summary>
public sealed class SwitcherTests : IDisposable
{
    const string LauncherUrl = "com.epicgames.launcher://";
    readonly string root = Directory.CreateTempSubdirectory("flipr-").FullName;
    readonly List<string> opened = [];
    readonly EpicEnv env;
    int closes;
    string? running;

    public SwitcherTests()
    {
        env = new EpicEnv
        {
            LauncherSaved = Path.Combine(root, "Saved"),
            ManifestsDir = Path.Combine(root, "Manifests"),
            RegistryPath = @"Software\Flipr-Tests\" + Guid.NewGuid().ToString("N"),
            DataDir = Path.Combine(root, "Flipr"),
            OldProfilesDir = Path.Combine(root, "old"),
            CloseLauncher = () => closes++,
            Open = opened.Add,
            RunningGame = _ => running,
        };
    }

    public void Dispose() => Directory.Delete(root, true);

    string Ini => Path.Combine(root, "Saved", "Config", "WindowsEditor", "GameUserSettings.ini");

    string OtherIni => Path.Combine(root, "Saved", "Config", "Windows", "GameUserSettings.ini");

    string LoginFile(Account account) => Path.Combine(env.DataDir, "logins", account.Id + ".bin");

    static string IniText(string token) =>
        ";METADATA=(Diff=true, UseCommands=true)\r\n" +
        "[Launcher]\r\nLastActiveTab=library\r\n\r\n" +
        $"[RememberMe]\r\nEnable=True\r\nData={token}{new string('x', 60)}\r\n\r\n" +
        $"[Offline]\r\nData=off-{token}{new string('y', 60)}\r\n\r\n" +
        "[Social.IgnoreList]\r\nIgnoreValues=aaa\r\nIgnoreValues=bbb\r\nIgnoreValues=ccc\r\n";

    static void Write(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    /// <summary>The launcher signs in: both copies of its file, and its account id.</summary>
    void SignIn(string token, string epicId)
    {
        Write(Ini, IniText(token));
        Write(OtherIni, IniText(token));
        EpicRegistry.SetAccountId(env.RegistryPath, epicId);
    }

    /// <summary>The launcher signs in to account ID_name, and sw saves it as name.</summary>
    Account SignInAndSave(Switcher sw, string name)
    {
        SignIn("TOKEN_" + name, "ID_" + name);
        return sw.SaveCurrent(name);
    }

    void AddManifest(string file, string name, string app, string installDir, bool incomplete = false)
    {
        Directory.CreateDirectory(installDir);
        Write(Path.Combine(env.ManifestsDir, file),
            $"{{\"DisplayName\":\"{name}\",\"AppName\":\"{app}\",\"CatalogNamespace\":\"fn\",\"CatalogItemId\":\"4fe75bbc\",\"InstallLocation\":\"{installDir}\",\"LaunchExecutable\":\"Bin/Game.exe\",\"bIsIncompleteInstall\":{(incomplete ? "true" : "false")}}}");
    }

    [Fact]
    public void SavesTheSignedInAccountEncryptedAndOnce()
    {
        SignIn("TOKEN_A", "ID_A");
        var sw = new Switcher(env);
        Assert.True(sw.SignedInUnsaved());

        var a = sw.SaveCurrent("  Main  ");
        Assert.Equal(("Main", "ID_A"), (a.Name, a.EpicId));
        Assert.Equal(a.Id, sw.Current()?.Id);
        Assert.False(sw.SignedInUnsaved());
        Assert.DoesNotContain("TOKEN_A", Encoding.UTF8.GetString(File.ReadAllBytes(LoginFile(a))));
        Assert.DoesNotContain("TOKEN", File.ReadAllText(Path.Combine(env.DataDir, "accounts.json")));

        Assert.Equal(a.Id, sw.SaveCurrent("Other").Id);
        Assert.Equal("Main", Assert.Single(new Switcher(env).Settings.Accounts).Name);
    }

    [Fact]
    public void SwitchesWithAGameAndBackWithTheRefreshedLogin()
    {
        AddManifest("a.item", "Fortnite", "Fortnite", Path.Combine(root, "Games", "Fortnite"));
        var sw = new Switcher(env);
        var b = SignInAndSave(sw, "B");
        var a = SignInAndSave(sw, "A");
        Write(Ini, IniText("TOKEN_A2"));   // the launcher renewed A's login meanwhile
        var game = sw.Games().Single();

        sw.SwitchTo(b, game);
        Assert.Equal(1, closes);
        Assert.Equal(game.LaunchUrl, opened.Last());
        Assert.Equal("ID_B", EpicRegistry.AccountId(env.RegistryPath));
        Assert.Equal(b.Id, sw.Current()?.Id);
        Assert.Equal(Encoding.UTF8.GetBytes(IniText("TOKEN_B")), File.ReadAllBytes(Ini));
        Assert.Equal(Encoding.UTF8.GetBytes(IniText("TOKEN_B")), File.ReadAllBytes(OtherIni));

        sw.SwitchTo(a);
        Assert.Equal(IniText("TOKEN_A2"), File.ReadAllText(Ini));
        Assert.Equal("ID_A", EpicRegistry.AccountId(env.RegistryPath));
        Assert.Equal(LauncherUrl, opened.Last());
    }

    [Fact]
    public void ReadsTheWindowsCopyAloneAndAddsTheSectionsItLacks()
    {
        Write(OtherIni, IniText("TOKEN_A"));
        EpicRegistry.SetAccountId(env.RegistryPath, "ID_A");
        var sw = new Switcher(env);
        var a = sw.SaveCurrent("A");
        sw.SignOutForNewAccount();
        Write(OtherIni, "[Launcher]\r\nLastActiveTab=library");

        sw.SwitchTo(a);
        var full = IniText("TOKEN_A");
        var login = full[full.IndexOf("[RememberMe]")..full.IndexOf("[Social")];
        Assert.Equal("[Launcher]\r\nLastActiveTab=library\r\n" + login, File.ReadAllText(OtherIni));
        Assert.False(File.Exists(Ini));
    }

    [Fact]
    public void AlreadySignedInJustStartsTheGameEvenWhileOneRuns()
    {
        AddManifest("a.item", "Fortnite", "Fortnite", Path.Combine(root, "Games", "Fortnite"));
        var sw = new Switcher(env);
        var a = SignInAndSave(sw, "A");
        running = "Fortnite";

        sw.SwitchTo(a, sw.Games()[0]);
        sw.SwitchTo(a);
        Assert.Equal([sw.Games()[0].LaunchUrl, LauncherUrl], opened);
        Assert.Equal(0, closes);
    }

    [Fact]
    public void ARunningGameStopsTheSwitchBeforeAnythingChanges()
    {
        var sw = new Switcher(env);
        var b = SignInAndSave(sw, "B");
        SignIn("TOKEN_A", "ID_A");
        running = "Rocket League";

        Assert.Contains("Rocket League", Assert.Throws<FliprException>(() => sw.SwitchTo(b)).Message);
        Assert.Equal(0, closes);
        Assert.Empty(opened);
        Assert.Equal("ID_A", EpicRegistry.AccountId(env.RegistryPath));
        Assert.Equal(IniText("TOKEN_A"), File.ReadAllText(Ini));
    }

    [Fact]
    public void AddsAnAccountButNeverSignsOutAnUnsavedOne()
    {
        var sw = new Switcher(env);
        SignInAndSave(sw, "A");

        sw.SignOutForNewAccount();
        var text = File.ReadAllText(Ini);
        Assert.DoesNotContain("[RememberMe]", text);
        Assert.DoesNotContain("[Offline]", text);
        Assert.Contains("[Social.IgnoreList]\r\nIgnoreValues=aaa", text);
        Assert.Equal("", EpicRegistry.AccountId(env.RegistryPath));
        Assert.Equal((1, LauncherUrl), (closes, opened.Last()));
        Assert.False(sw.CheckNewSignIn().SignedIn);

        SignIn("TOKEN_B", "ID_B");
        Assert.Equal((true, true, (Account?)null), sw.CheckNewSignIn());
        var b = sw.SaveCurrent("B");
        Assert.Equal((true, false, b), sw.CheckNewSignIn());

        SignIn("TOKEN_C", "ID_C");
        Assert.Throws<FliprException>(sw.SignOutForNewAccount);
        Assert.Equal(IniText("TOKEN_C"), File.ReadAllText(Ini));
        Assert.Equal(1, closes);
    }

    [Fact]
    public void ChangesToAccountsOutliveStaleListsAndOtherSwitchers()
    {
        var sw = new Switcher(env);
        var a = SignInAndSave(sw, "A");
        var b = SignInAndSave(sw, "B");

        var stale = sw.Find(a.Id)!;
        sw.Reload();
        sw.Rename(stale, "   ");
        Assert.Equal("Account 1", new Switcher(env).Find(a.Id)?.Name);
        sw.Rename(a, new string('R', 50));
        Assert.Equal(new string('R', 32), sw.Find(a.Id)?.Name);

        var other = new Switcher(env);
        other.SetColor(other.Find(a.Id)!, "#F472B6");
        sw.Select(b.Id);   // sw's list is from before the colour
        var reread = new Switcher(env);
        Assert.Equal(("#F472B6", b.Id), (reread.Find(a.Id)?.Color, reread.Settings.SelectedId));

        sw.Remove(b);
        Assert.False(File.Exists(LoginFile(b)));
        Assert.Equal(a.Id, Assert.Single(new Switcher(env).Settings.Accounts).Id);
    }

    [Fact]
    public void FindsAShortcutsAccountByIdThenEpicIdThenName()
    {
        SignIn("TOKEN_A", "ID_A");
        var sw = new Switcher(env);
        var a = sw.SaveCurrent("Main");

        Assert.Same(sw.Find(a.Id), sw.FindForShortcut(a.Id, "ID_X", "nobody"));
        Assert.Equal(a.Id, sw.FindForShortcut("gone", "ID_A", null)?.Id);
        Assert.Equal(a.Id, sw.FindForShortcut("gone", "ID_X", "main")?.Id);
        Assert.Null(sw.FindForShortcut("gone", "ID_X", "nobody"));
        Assert.Null(sw.FindForShortcut("gone", null, null));
    }

    [Fact]
    public void ImportsTheOldSwitchersSignedInProfilesOnce()
    {
        var old = Path.Combine(env.OldProfilesDir, "Fortnite");
        Write(Path.Combine(old, "Saved", "Config", "WindowsEditor", "GameUserSettings.ini"), IniText("TOKEN_OLD"));
        Write(Path.Combine(old, "reg_id.txt"), "ID_OLD\n");
        var signedOut = Path.Combine(env.OldProfilesDir, "Signed out");
        Write(Path.Combine(signedOut, "Saved", "Config", "Windows", "GameUserSettings.ini"), "[Launcher]\r\n");
        Write(Path.Combine(signedOut, "reg_id.txt"), "ID_OUT");
        SignIn("TOKEN_A", "ID_A");
        var sw = new Switcher(env);

        Assert.Equal(1, sw.ImportOld());
        var imported = Assert.Single(sw.Settings.Accounts);
        Assert.Equal(("Fortnite", "ID_OLD"), (imported.Name, imported.EpicId));
        Assert.Equal(0, sw.ImportOld());

        sw.SwitchTo(imported);   // leaves the unsaved account signed in now, as it may
        Assert.Contains("Data=TOKEN_OLD", File.ReadAllText(Ini));
        Assert.Equal("ID_OLD", EpicRegistry.AccountId(env.RegistryPath));
    }

    [Fact]
    public async Task WaitsForABusyAccountsFileAndKeepsTheAccountsWhenItStaysLocked()
    {
        var sw = new Switcher(env);
        SignInAndSave(sw, "A");
        var path = Path.Combine(env.DataDir, "accounts.json");

        var hold = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        var release = Task.Run(() => { Thread.Sleep(600); hold.Dispose(); });
        Assert.Single(new Switcher(env).Settings.Accounts);
        await release;

        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            sw.Reload();
            Assert.Single(sw.Settings.Accounts);
        }

        var lost = 0;
        Parallel.For(0, 40, i =>
        {
            var r = new Switcher(env);
            if (r.Settings.Accounts.Count != 1) Interlocked.Increment(ref lost);
            if (i % 2 == 0) r.Save();
        });
        Assert.Equal(0, lost);
        Assert.Single(new Switcher(env).Settings.Accounts);
    }

    [Fact]
    public void ADamagedOrMissingLoginSaysToRemoveTheAccount()
    {
        var sw = new Switcher(env);
        var b = SignInAndSave(sw, "B");
        SignIn("TOKEN_A", "ID_A");

        File.WriteAllBytes(LoginFile(b), [1, 2, 3, 4]);
        Assert.Contains("Remove it", Assert.Throws<FliprException>(() => sw.SwitchTo(b)).Message);
        File.Delete(LoginFile(b));
        Assert.Contains("Remove it", Assert.Throws<FliprException>(() => sw.SwitchTo(b)).Message);
        Assert.Equal(0, closes);
    }

    [Fact]
    public void NoEpicInstallDoesNotCrash()
    {
        var sw = new Switcher(env);
        Assert.Empty(sw.Games());
        Assert.Null(sw.Current());
        Assert.False(sw.SignedInUnsaved());
        Assert.Equal(0, sw.ImportOld());
        Assert.Throws<FliprException>(() => sw.SaveCurrent("x"));
    }

    [Fact]
    public void ScansInstalledGamesAndMakesTheirLaunchLink()
    {
        var dir = Path.Combine(root, "Games", "Fortnite");
        AddManifest("b.item", "Rocket League®", "Sugar", Path.Combine(root, "Games", "rocketleague"));
        AddManifest("a.item", "Fortnite", "Fortnite", dir);
        AddManifest("c.item", "Half Installed", "Half", dir, incomplete: true);
        AddManifest("e.item", "Unreal Engine", "UE_5.4", dir);
        Write(Path.Combine(env.ManifestsDir, "d.item"), "{ this is not json");

        var games = new Switcher(env).Games();
        Assert.Equal(["Fortnite", "Rocket League"], games.Select(g => g.Name));
        Assert.Equal("com.epicgames.launcher://apps/fn%3A4fe75bbc%3AFortnite?action=launch&silent=true", games[0].LaunchUrl);
    }
}
