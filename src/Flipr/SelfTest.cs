/*
 * Builds a throwaway launcher setup under the given folder and checks a Switcher against it. The
 * setup holds settings files, a registry key under the current user, game manifests and an
 * old-profile folder. Run then drives the Switcher through import, save, switch, sign-out, rename
 * and shortcut handling, with stubbed close, open and running-game hooks, and logs each check as
 * an "ok -" or "FAIL:" line. Preview builds similar fake data, opens MainWindow off screen and
 * renders each screen to a PNG. Both wipe the folder first and delete their registry tree in a
 * finally block.
 */
using System.Text;

namespace Flipr;

/// <summary>
/// Sets up fake data in the given folder, saves and switches accounts, and writes the test log there,
/// without any windows opening.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Stands in for the launcher's real key under HKCU. Run deletes the whole Flipr-SelfTest tree
    /// before the checks and again in finally, so no run inherits an account id from an earlier
    /// one.
    /// </summary>
    private const string RegPath = @"Software\Flipr-SelfTest\Identifiers";

    /// <summary>
    /// Returns 0 only when no check failed and nothing threw. An exception stops the remaining
    /// checks, is logged as CRASH and counts as one more failure. selftest.txt is written after the
    /// try, so the log exists even after a crash.
    /// </summary>
    public static int Run(string root)
    {
        var log = new StringBuilder();
        var fails = 0;
        // Failures are counted, not thrown, so every later check still runs after one fails.
        void Ok(bool cond, string what)
        {
            // Each check adds exactly one line to the log, prefixed "ok - " or "FAIL: ".
            log.AppendLine((cond ? "ok - " : "FAIL: ") + what);
            if (!cond) fails++;
        }
        try
        {
            // Builds a settings file whose two login sections carry the token plus 60 filler
            // characters. The metadata header, launcher tab and three IgnoreValues lines are the
            // parts later checks expect a switch to leave untouched. Every line ends in CRLF.
            string Ini(string token) =>
                ";METADATA=(Diff=true, UseCommands=true)\r\n" +
                "[Launcher]\r\nLastActiveTab=library\r\n\r\n" +
                $"[RememberMe]\r\nEnable=True\r\nData={token}{new string('x', 60)}\r\n\r\n" +
                $"[Offline]\r\nData=off-{token}{new string('y', 60)}\r\n\r\n" +
                "[Social.IgnoreList]\r\nIgnoreValues=aaa\r\nIgnoreValues=bbb\r\nIgnoreValues=ccc\r\n";

            // Leftover accounts or logins from an earlier run would break counts such as the later
            // check for exactly two accounts.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Directory.CreateDirectory(root);
            // Passing false means no exception is thrown when the key is already absent.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Flipr-SelfTest", false);

            var localSaved = Path.Combine(root, "Saved");
            // The launcher keeps two copies of this file, one under WindowsEditor and one under
            // Windows. A switch must rewrite both, which the switch checks verify.
            var ini = Path.Combine(localSaved, "Config", "WindowsEditor", "GameUserSettings.ini");
            var other = Path.Combine(localSaved, "Config", "Windows", "GameUserSettings.ini");
            string ReadIni() => File.ReadAllText(ini);
            Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
            Directory.CreateDirectory(Path.GetDirectoryName(other)!);
            // UTF8Encoding(false) writes no BOM. This lets the later first-byte check, which
            // expects ';', show that switching adds none.
            File.WriteAllText(ini, Ini("TOKEN_A"), new UTF8Encoding(false));
            File.WriteAllText(other, Ini("TOKEN_A"), new UTF8Encoding(false));
            // Marks ID_A as signed in, matching the TOKEN_A login just written.
            EpicRegistry.SetAccountId(RegPath, "ID_A");

            // The old switcher's stored profile
            var oldGame = Path.Combine(root, "old", "Fortnite");
            // Old-profile layout: one folder per profile, holding its settings file and
            // reg_id.txt. The import check expects an account named after the folder, carrying the
            // id from reg_id.txt.
            var oldLocal = Path.Combine(oldGame, "Saved", "Config", "WindowsEditor");
            Directory.CreateDirectory(oldLocal);
            File.WriteAllText(Path.Combine(oldLocal, "GameUserSettings.ini"), Ini("TOKEN_OLD"));
            // The trailing newline must not end up in the imported id, because the import check
            // compares it to "ID_OLD" exactly.
            File.WriteAllText(Path.Combine(oldGame, "reg_id.txt"), "ID_OLD\n");

            // Games Epic has installed
            var manifests = Path.Combine(root, "Manifests");
            Directory.CreateDirectory(manifests);
            var fortniteDir = Path.Combine(root, "Games", "Fortnite");
            var rlDir = Path.Combine(root, "Games", "rocketleague");
            Directory.CreateDirectory(fortniteDir);
            Directory.CreateDirectory(rlDir);
            // Writes four manifests: two valid, one flagged incomplete and one that is not JSON.
            // Games() must return only the two valid ones, in this order.
            File.WriteAllText(Path.Combine(manifests, "a.item"), Json("Fortnite", "Fortnite", "fn", "4fe75bbc", fortniteDir));
            // Encoding.UTF8 puts a BOM before the JSON, so the scan must accept one. The name
            // check also expects "Rocket League" without the ® sign.
            File.WriteAllText(Path.Combine(manifests, "b.item"), Json("Rocket League®", "Sugar", "9773aa1a", "530145df", rlDir), Encoding.UTF8);
            File.WriteAllText(Path.Combine(manifests, "c.item"), Json("Half Installed", "Half", "hh", "ii", fortniteDir, incomplete: true));
            File.WriteAllText(Path.Combine(manifests, "d.item"), "{ this is not json");

            // opened records every URL passed to Open, closes counts CloseLauncher calls, and
            // running is what RunningGame reports. Setting running simulates a game in progress.
            var opened = new List<string>();
            var closes = 0;
            string? running = null;
            var env = new EpicEnv
            {
                LauncherSaved = localSaved,
                ManifestsDir = manifests,
                RegistryPath = RegPath,
                DataDir = Path.Combine(root, "Flipr"),
                OldProfilesDir = Path.Combine(root, "old"),
                CloseLauncher = () => closes++,
                Open = opened.Add,
                RunningGame = _ => running, // don't look at the real processes
            };
            var sw = new Switcher(env);

            var games = sw.Games();
            Ok(games.Count == 2 && games[0].Name == "Fortnite" && games[1].Name == "Rocket League",
                "finds installed games, skips half-installed/broken ones (" + string.Join(", ", games.Select(g => g.Name)) + ")");
            // Joins namespace, item id and app name with %3A, an encoded colon: "fn", "4fe75bbc",
            // "Fortnite" give apps/fn%3A4fe75bbc%3AFortnite, followed by the launch query.
            Ok(games[0].LaunchUrl == "com.epicgames.launcher://apps/fn%3A4fe75bbc%3AFortnite?action=launch&silent=true",
                "launch link is Epic's own format");

            // Importing from the old switcher's profiles
            Ok(sw.ImportOld() == 1 && sw.Settings.Accounts.Single().Name == "Fortnite" && sw.Settings.Accounts.Single().EpicId == "ID_OLD",
                "brings over the old switcher's profile");
            // A second import of the same folder must add nothing.
            Ok(sw.ImportOld() == 0, "only imports once");

            // Detecting a sign-in with no saved profile, and saving it
            Ok(sw.SignedInUnsaved(), "notices Epic is signed in to an account that isn't saved");
            // Padded on purpose: the check expects the name trimmed to "Main" and the id taken
            // from the registry.
            var A = sw.SaveCurrent("  Main  ");
            Ok(A.Name == "Main" && A.EpicId == "ID_A" && !sw.SignedInUnsaved(), "saves the signed-in account");
            Ok(sw.Current()?.Id == A.Id, "knows which account is signed in");
            // Each login is stored as logins/<Id>.bin. The check looks for the token in both UTF-8
            // and UTF-16 text, so neither encoding may appear in the clear.
            var stored = File.ReadAllBytes(Path.Combine(env.DataDir, "logins", A.Id + ".bin"));
            Ok(!Encoding.UTF8.GetString(stored).Contains("TOKEN_A") && !Encoding.Unicode.GetString(stored).Contains("TOKEN_A"),
                "the saved login is encrypted on disk (no readable token)");
            Ok(!File.ReadAllText(Path.Combine(env.DataDir, "accounts.json")).Contains("TOKEN"),
                "the account list has no login data in it");
            // The registry still says ID_A, so saving under another name must return the existing
            // account. The count stays 2: the imported account plus Main.
            Ok(sw.SaveCurrent("Other").Id == A.Id && sw.Settings.Accounts.Count == 2, "saving the same Epic account again doesn't make a duplicate");

            // Switching, and switching back
            File.WriteAllText(ini, Ini("TOKEN_A2"), new UTF8Encoding(false));
            // The login was just refreshed to TOKEN_A2, so switching away from A must capture it.
            // Switching back later proves this, because it expects TOKEN_A2 rather than TOKEN_A.
            var acc1 = sw.Settings.Accounts.First(a => a.Name == "Fortnite"); // saved from the old switcher
            // Switches to the imported account and asks for the second game.
            sw.SwitchTo(acc1, games[1]);
            Ok(closes == 1, "closes Epic Games before switching");
            Ok(ReadIni().Contains("Data=TOKEN_OLD") && File.ReadAllText(other).Contains("Data=TOKEN_OLD"),
                "puts the target account's login in (both copies of Epic's file)");
            Ok(EpicRegistry.AccountId(RegPath) == "ID_OLD", "sets Epic's account id");
            // Splitting on "IgnoreValues=" into 4 parts means exactly three occurrences remain.
            Ok(ReadIni().Contains("[Launcher]\r\nLastActiveTab=library")
                && ReadIni().Split("IgnoreValues=").Length == 4 && ReadIni().StartsWith(";METADATA="),
                "every other Epic setting is left exactly as it was");
            // Two parts per split means each login section appears exactly once.
            Ok(ReadIni().Split("[RememberMe]").Length == 2 && ReadIni().Split("[Offline]").Length == 2, "no duplicate login sections");
            // After every CRLF is removed, no bare LF may remain, so all line breaks are still
            // CRLF.
            Ok(!ReadIni().Replace("\r\n", "").Contains('\n') && File.ReadAllBytes(ini)[0] == ';',
                "keeps Windows line endings and no added BOM");
            Ok(opened.LastOrDefault() == games[1].LaunchUrl, "starts the chosen game");
            Ok(sw.Current()?.Id == acc1.Id, "now signed in as the other account");
            // Without a game, SwitchTo opens the bare launcher URL, as the next check expects.
            sw.SwitchTo(A);
            Ok(ReadIni().Contains("Data=TOKEN_A2") && EpicRegistry.AccountId(RegPath) == "ID_A",
                "switching back uses the refreshed login, not the old one");
            Ok(opened.LastOrDefault() == "com.epicgames.launcher://", "just switching opens the Epic launcher");

            // Already on that account: it doesn't restart Epic, it just starts the game
            var closesBefore = closes;
            // A is already current, so the close count must not change and only the game URL is
            // opened.
            sw.SwitchTo(A, games[0]);
            Ok(closes == closesBefore && opened.Last() == games[0].LaunchUrl, "already signed in: doesn't restart Epic, just starts the game");

            // But a running game blocks the switch, with a message that names it
            running = "Fortnite";
            // Switching to a different account while a game runs must throw a FliprException that
            // names the game. It must also leave the registry at ID_A.
            try { sw.SwitchTo(acc1); Ok(false, "refuses to switch while a game is running"); }
            catch (FliprException ex)
            {
                Ok(ex.Message.Contains("Fortnite") && EpicRegistry.AccountId(RegPath) == "ID_A",
                    "refuses to switch while a game is running (and changes nothing)");
            }
            // unless the game started by switching already (a shortcut pressed twice)
            var closesAfterStart = closes;
            // Same account with a game running: this must not throw and must not close the
            // launcher. It only opens the requested game.
            try
            {
                sw.SwitchTo(A, games[1]);
                Ok(opened.Last() == games[1].LaunchUrl && closes == closesAfterStart,
                    "same account + a game open: starts the other game anyway (no error, no Epic restart)");
            }
            catch (Exception ex) { Ok(false, "same account + a game open: starts the other game anyway (" + ex.Message + ")"); }
            // Clears the simulated game so the following switches are not blocked.
            running = null;

            // Adding an account: sign Epic out (keeping its device id), sign in later
            sw.SignOutForNewAccount();
            // A is saved, so sign-out is allowed. It must remove the RememberMe section, set the
            // registry id to empty and open the launcher so someone can sign in.
            Ok(!ReadIni().Contains("[RememberMe]") && EpicRegistry.AccountId(RegPath) == "" && opened.Last() == "com.epicgames.launcher://",
                "add-account: signs Epic out and opens its sign-in screen");
            // The first tuple item reports whether anyone is signed in. It is false here because
            // the section and the id were just cleared.
            Ok(!sw.CheckNewSignIn().SignedIn, "waits while nobody has signed in");
            File.WriteAllText(ini, Ini("TOKEN_B"), new UTF8Encoding(false));
            EpicRegistry.SetAccountId(RegPath, "ID_B");
            // Simulates a new sign-in; both flags must now be true, since ID_B is signed in and
            // not yet saved.
            var (logged, unsaved, _) = sw.CheckNewSignIn();
            Ok(logged && unsaved, "notices the new sign-in");
            var C = sw.SaveCurrent("RL");
            // Three accounts now: the imported one, Main and RL.
            Ok(sw.Settings.Accounts.Count == 3 && C.EpicId == "ID_B", "saves the new account");
            sw.SwitchTo(A); // and can switch back
            Ok(ReadIni().Contains("Data=TOKEN_A2"), "and can switch back to the first one");

            // And it won't sign out an account that isn't saved (it'd be lost for good)
            File.WriteAllText(ini, Ini("TOKEN_C"), new UTF8Encoding(false));
            // ID_C is signed in but never saved. Signing out must throw and leave TOKEN_C in the
            // file, because that login exists nowhere else.
            EpicRegistry.SetAccountId(RegPath, "ID_C");
            try { sw.SignOutForNewAccount(); Ok(false, "won't sign out an account that isn't saved"); }
            catch (FliprException) { Ok(ReadIni().Contains("TOKEN_C"), "won't sign out an account that isn't saved (so it can't be lost)"); }

            // Rename / remove / colour
            sw.Rename(C, "   ");
            // A name of only spaces is replaced by a default that starts with "Account".
            Ok(sw.Find(C.Id)!.Name.StartsWith("Account"), "an empty name gets a sensible default");
            sw.Rename(C, new string('R', 50));
            // 50 characters in, 32 kept.
            Ok(sw.Find(C.Id)!.Name.Length == 32, "long names are cut to 32 characters");
            // The path is built before Remove, while C.Id is still known to the list.
            var loginPath = Path.Combine(env.DataDir, "logins", C.Id + ".bin");
            sw.Remove(C);
            Ok(!File.Exists(loginPath) && sw.Settings.Accounts.Count == 2, "removing an account deletes its saved login");

            // Renaming and colouring stick even if Flipr reloaded its list meanwhile
            var inFlipr = sw.Find(A.Id)!;
            // Reload replaces the in-memory list, so inFlipr may be a stale object. The rename
            // must still reach the file, which a fresh Switcher reading from disk confirms.
            sw.Reload();
            sw.Rename(inFlipr, "Renamed");
            Ok(new Switcher(env).Find(A.Id)?.Name == "Renamed", "renaming sticks even if Flipr reloaded its list meanwhile");
            sw.Rename(inFlipr, "Main");
            // A second Switcher sets the colour and saves it. The later Select on sw saves sw's
            // own copy, and the check shows that this save did not write back the old colour.
            var otherFlipr = new Switcher(env);
            otherFlipr.SetColor(otherFlipr.Find(A.Id)!, "#F472B6");
            sw.Select(A.Id); // an unrelated save afterwards
            Ok(new Switcher(env).Find(A.Id)?.Color == "#F472B6", "a change in one Flipr isn't undone by another one saving");

            // A shortcut finds its account by the Epic account or by name when Flipr's own id doesn't match
            Ok(sw.FindForShortcut("gone-id", A.EpicId, null)?.Id == A.Id, "a shortcut finds its account by the Epic account when the Flipr id changed");
            // "main" finds "Main", so the name match ignores case.
            Ok(sw.FindForShortcut("gone-id", null, "main")?.Id == A.Id, "…or by the name in the shortcut (\"Fortnite (Main)\")");
            Ok(sw.FindForShortcut("gone-id", null, "nobody") is null && sw.FindForShortcut("gone-id", null, null) is null, "…and gives up cleanly when nothing matches");
            // The name is read from the parentheses in the file name. A file name without
            // parentheses, such as "Notes.lnk", gives null.
            Ok(Shell.NameInShortcut(@"C:\Users\x\Desktop\Rocket League (rocket league).lnk") == "rocket league"
                && Shell.NameInShortcut(@"C:\x\Notes.lnk") is null,
                "reads the account name out of a shortcut's name");

            // Everything is still there after reopening
            sw = new Switcher(env);
            // A new Switcher reads only from disk, so this proves accounts and logins were
            // persisted.
            Ok(sw.Settings.Accounts.Count == 2 && sw.Settings.Accounts.Any(a => a.Name == "Main"), "accounts are still there after reopening");
            sw.SwitchTo(sw.Settings.Accounts.First(a => a.Name == "Main"));
            Ok(ReadIni().Contains("TOKEN_A2"), "saved logins still open after reopening");

            // If the accounts file is busy, a save waits for it instead of giving up
            var accountsPath = Path.Combine(env.DataDir, "accounts.json");
            // Holds the file with FileShare.None, and a background task releases it after 600 ms.
            // The constructor must wait for the file and still load both accounts. Disposing the
            // stream again at the end of the using block is allowed for FileStream.
            using (var hold = new FileStream(accountsPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                var releaseTask = Task.Run(() => { Thread.Sleep(600); hold.Dispose(); });
                var waited = new Switcher(env);
                releaseTask.Wait();
                Ok(waited.Settings.Accounts.Count == 2, "a busy accounts file is waited for, not read as \"no accounts\"");
            }
            // …and if it can't be read at all, the already-known accounts are kept
            using (new FileStream(accountsPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                var before = sw.Settings.Accounts.Count;
                sw.Reload();
                Ok(sw.Settings.Accounts.Count == before && before == 2, "if it can't be read at all, the known accounts are kept");
            }

            // Several at once don't lose or mix up accounts (Flipr and a shortcut at the same time)
            var lost = 0;
            // 40 concurrent iterations each construct a Switcher, and the even ones also save.
            // Every read must see exactly two accounts, and so must a final read.
            Parallel.For(0, 40, i =>
            {
                var r = new Switcher(env);
                if (r.Settings.Accounts.Count != 2) Interlocked.Increment(ref lost);
                if (i % 2 == 0) r.Save();
            });
            Ok(lost == 0 && new Switcher(env).Settings.Accounts.Count == 2, "40 readers and savers at the same time never lose an account");

            // A damaged saved login → a clear message, not a crash
            var mainId = sw.Settings.Accounts.First(a => a.Name == "Main").Id;
            // Four arbitrary bytes replace the encrypted login, so decrypting it fails. SwitchTo
            // must turn that into a FliprException that tells the user to remove the account.
            File.WriteAllBytes(Path.Combine(env.DataDir, "logins", mainId + ".bin"), new byte[] { 1, 2, 3, 4 });
            try { sw.SwitchTo(sw.Settings.Accounts.First(a => a.Name == "Main")); Ok(false, "damaged login → clear message"); }
            catch (FliprException ex) { Ok(ex.Message.Contains("Remove it"), "damaged login → clear message"); }

            // Encryption round-trip
            var data = Encoding.UTF8.GetBytes("hello");
            // Protect and Unprotect must return the original bytes: "hello" in, "hello" out.
            Ok(Encoding.UTF8.GetString(Vault.Unprotect(Vault.Protect(data))) == "hello", "encryption round-trips");

            // No Epic Games install at all → no crash
            var emptyEnv = new EpicEnv
            {
                LauncherSaved = Path.Combine(root, "nothing"),
                ManifestsDir = Path.Combine(root, "nothing2"),
                RegistryPath = @"Software\Flipr-SelfTest\IdentifiersX",
                DataDir = Path.Combine(root, "Flipr2"),
                OldProfilesDir = Path.Combine(root, "nothing3"),
            };
            // Every folder here is missing, and no close, open or running-game hook is set. The
            // calls below must return empty results instead of throwing.
            var empty = new Switcher(emptyEnv);
            Ok(empty.Games().Count == 0 && empty.Current() == null && !empty.SignedInUnsaved() && empty.ImportOld() == 0,
                "a PC without Epic Games doesn't crash");
            // With nobody signed in, saving must fail with a FliprException rather than some other
            // exception.
            try { empty.SaveCurrent("x"); Ok(false, "saving with nobody signed in"); }
            catch (FliprException) { Ok(true, "saving with nobody signed in gives a clear message"); }

            // Making a desktop shortcut
            var lnk = Path.Combine(root, "test.lnk");
            // The size check, over 100 bytes, is a coarse sign that a real shortcut file was
            // written.
            Shell.CreateShortcut(lnk, Environment.ProcessPath ?? @"C:\Windows\notepad.exe", @"--switch abc --play ""Fortnite""", "", "test");
            Ok(File.Exists(lnk) && new FileInfo(lnk).Length > 100, "makes a desktop shortcut");
            // The colon and question mark are removed without leaving spaces: "Rocket: League?
            // (Main)" gives "Rocket League (Main)".
            Ok(Shell.SafeFileName("Rocket: League? (Main)") == "Rocket League (Main)", "shortcut names are safe file names");

            // And finding, reading and repairing the shortcuts Flipr has made
            var deskTest = Path.Combine(root, "desk");
            Directory.CreateDirectory(deskTest);
            var fliprExe = Path.Combine(root, "Flipr.exe");
            // An empty file is enough for a shortcut target. Recognition depends on the target:
            // the Notepad shortcut has the same arguments, yet the next check expects it to be
            // ignored.
            File.WriteAllText(fliprExe, "");
            Shell.CreateShortcut(Path.Combine(deskTest, "Fortnite (Main).lnk"), fliprExe, @"--switch acc1 --play ""Fortnite""", "", "t");
            Shell.CreateShortcut(Path.Combine(deskTest, "Epic Games (Main).lnk"), fliprExe, "--switch acc1", "", "t");
            Shell.CreateShortcut(Path.Combine(deskTest, "Rocket League (Alt).lnk"), fliprExe, "--switch acc2 --play Sugar", "", "t");
            Shell.CreateShortcut(Path.Combine(deskTest, "Notepad.lnk"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "notepad.exe"), "--switch acc1", "", "t");
            var found = Shell.FliprShortcuts(deskTest);
            Ok(found.Count == 3, "finds Flipr's shortcuts and ignores other programs' shortcuts");
            // The app name is parsed both quoted ("Fortnite") and unquoted (Sugar), and the "Epic
            // Games (Main)" shortcut has no app at all.
            Ok(found.Any(f => f.AccountId == "acc1" && f.AppName == "Fortnite") && found.Any(f => f.AccountId == "acc1" && f.AppName == null)
                && found.Any(f => f.AccountId == "acc2" && f.AppName == "Sugar"), "knows which account and game each shortcut starts");
            foreach (var f in found.Where(f => f.AccountId == "acc1"))
            {
                File.Delete(f.Path);
            }
            // Two acc1 shortcuts are deleted, so one of the three remains and the Notepad shortcut
            // is untouched.
            Ok(Shell.FliprShortcuts(deskTest).Count == 1 && File.Exists(Path.Combine(deskTest, "Notepad.lnk")),
                "deleting an account's shortcuts leaves the others alone");

            // Which shortcut started Flipr (only when running as Flipr.exe)
            var exePath = Environment.ProcessPath ?? "";
            // The probe runs this executable with --linkcheck and expects it to write the starting
            // shortcut's path to resultFile. So it only runs when the process is Flipr.exe.
            if (exePath.EndsWith("Flipr.exe", StringComparison.OrdinalIgnoreCase))
            {
                var probeLnk = Path.Combine(deskTest, "Probe (Main).lnk");
                var resultFile = Path.Combine(root, "linkcheck.txt");
                Shell.CreateShortcut(probeLnk, exePath, "--linkcheck \"" + resultFile + "\"", "", "t");
                var psi = new System.Diagnostics.ProcessStartInfo(probeLnk) { UseShellExecute = true };
                // Waits up to 20 s for the started process, then polls up to 50 × 100 ms for the
                // result file to appear.
                using (var p = System.Diagnostics.Process.Start(psi)) p?.WaitForExit(20000);
                for (int waited = 0; waited < 50 && !File.Exists(resultFile); waited++) Thread.Sleep(100);
                var shown = File.Exists(resultFile) ? File.ReadAllText(resultFile) : "(nothing)";
                // The file must hold the probe shortcut's path, ignoring case, and the name read
                // from "(Main)" must be "Main".
                Ok(string.Equals(shown, probeLnk, StringComparison.OrdinalIgnoreCase) && Shell.NameInShortcut(shown) == "Main",
                    "knows which shortcut started it (" + shown + ")");
                File.Delete(probeLnk);
            }

            // A shortcut carries the Epic account it was set up with, not just its Flipr account's own id
            var exact = Shell.ShortcutArgs(new Account { Id = "newid123", Name = "Main", EpicId = "EPIC123" }, "Fortnite");
            // Expected format: the Flipr id after --switch, the quoted app after --play and the
            // Epic id after --epic.
            Ok(exact == "--switch newid123 --play \"Fortnite\" --epic EPIC123", "shortcut remembers the Epic account too");

            // An old shortcut is repaired in place: same name, same spot, new arguments
            var oldLnk = Path.Combine(deskTest, "Rocket League (Alt).lnk");
            // The repaired file keeps its path but must now report the new Flipr id, Epic id and
            // app.
            Ok(Shell.UpdateShortcutArgs(oldLnk, exact) && Shell.FliprShortcuts(deskTest).Any(f => f.Path == oldLnk && f.AccountId == "newid123" && f.EpicId == "EPIC123" && f.AppName == "Fortnite"),
                "an old shortcut is repaired in place (same name and spot on the desktop)");

            // Games on this PC, and a program's icon (for game cards)
            var pcGames = Game.Scan(EpicEnv.Real().ManifestsDir);
            log.AppendLine($"info - games on this PC: {string.Join(", ", pcGames.Select(g => g.Name))}");
            var notepadIcon = Shell.FileIcon(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "notepad.exe"), 96);
            // Asks for a 96-pixel icon and accepts any bitmap at least 32 pixels wide.
            Ok(notepadIcon is System.Windows.Media.Imaging.BitmapSource { PixelWidth: >= 32 }, "reads a program's icon for game cards");
            foreach (var g in pcGames)
            {
                log.AppendLine($"info - icon for {g.Name}: {(Shell.FileIcon(g.ExePath, 96) is null ? "none (a letter tile is shown)" : "yes")}");
            }
        }
        catch (Exception ex)
        {
            // Logging the full exception keeps its stack trace in selftest.txt.
            log.AppendLine("CRASH: " + ex);
            fails++;
        }
        finally
        {
            // The cleanup ignores its own exceptions, so a failed delete cannot replace the test
            // result.
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Flipr-SelfTest", false); } catch { }
        }
        // The last line is the summary: "ALL PASSED" or the failure count.
        log.AppendLine(fails == 0 ? "ALL PASSED" : $"{fails} FAILED");
        File.WriteAllText(Path.Combine(root, "selftest.txt"), log.ToString());
        return fails == 0 ? 0 : 1;
    }

    /// <summary>
    /// Builds manifest JSON by string interpolation. Only dir is escaped: its backslashes are
    /// doubled so Windows paths stay valid JSON. The other values go in raw, so they must not
    /// contain quotes or backslashes. bIsIncompleteInstall is written as a lowercase JSON literal.
    /// </summary>
    internal static string Json(string name, string app, string ns, string item, string dir, bool incomplete = false)
        => $"{{\"DisplayName\":\"{name}\",\"AppName\":\"{app}\",\"CatalogNamespace\":\"{ns}\",\"CatalogItemId\":\"{item}\",\"InstallLocation\":\"{dir.Replace("\\", "\\\\")}\",\"LaunchExecutable\":\"Bin/Game.exe\",\"bIsIncompleteInstall\":{(incomplete ? "true" : "false")}}}";

    /// <summary>
    /// Builds every screen with fake data and saves a picture of it, so changes can be checked
    /// without taking pictures by hand.
    /// </summary>
    public static int Preview(string root)
    {
        // Runs the dispatcher for about ms milliseconds. Each pass queues a Background-priority
        // callback that ends a nested frame, so PushFrame returns only after higher-priority work
        // such as layout and rendering has run. Each pass then sleeps 15 ms.
        void Pump(int ms)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < until)
            {
                var frame = new System.Windows.Threading.DispatcherFrame();
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Func<bool>(() => frame.Continue = false));
                System.Windows.Threading.Dispatcher.PushFrame(frame);
                System.Threading.Thread.Sleep(15);
            }
        }

        // Starts from an empty folder so earlier accounts cannot change the screens.
        if (Directory.Exists(root)) Directory.Delete(root, true);
        Directory.CreateDirectory(root);

        // Fake account data
        var localSaved = Path.Combine(root, "Saved");
        var ini = Path.Combine(localSaved, "Config", "WindowsEditor", "GameUserSettings.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        // A single login section is enough for the registry id below to count as signed in.
        File.WriteAllText(ini, "[RememberMe]\r\nEnable=True\r\nData=" + new string('x', 80) + "\r\n");
        // A separate registry key, so Preview and Run never share an account id.
        EpicRegistry.SetAccountId(@"Software\Flipr-Preview\Identifiers", "ID_MAIN");

        var manifestsDir = Path.Combine(root, "Manifests");
        Directory.CreateDirectory(manifestsDir);
        // Backslashes are doubled for JSON. Only the Fortnite manifest points at an existing file,
        // notepad.exe, so it gets a real icon; the others use the missing none.exe and show the
        // fallback.
        var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).Replace("\\", "\\\\");
        foreach (var (name, app) in new[] { ("Fortnite", "Fortnite"), ("Rocket League®", "Sugar"), ("VALORANT", "Val"), ("Fall Guys", "Fall") })
        {
            var file = Path.Combine(manifestsDir, app + ".item");
            File.WriteAllText(file, $"{{\"DisplayName\":\"{name}\",\"AppName\":\"{app}\",\"CatalogNamespace\":\"n\",\"CatalogItemId\":\"i\",\"InstallLocation\":\"{windowsDir}\",\"LaunchExecutable\":\"{(app == "Fortnite" ? "notepad.exe" : "none.exe")}\"}}");
        }
        // Use the real Epic Games install if there is one (shows its real games)
        var realManifests = EpicEnv.Real().ManifestsDir;
        // If the real install lists any games, the fake manifests are not used.
        if (Game.Scan(realManifests).Count > 0) manifestsDir = realManifests;
        var env = new EpicEnv
        {
            LauncherSaved = localSaved,
            ManifestsDir = manifestsDir,
            RegistryPath = @"Software\Flipr-Preview\Identifiers",
            DataDir = Path.Combine(root, "Flipr"),
            OldProfilesDir = Path.Combine(root, "old"),
        };

        // sw only prepares data. Each window gets its own Switcher that reads from disk, so
        // changes must be saved before Open is called.
        var sw = new Switcher(env);
        MainWindow? w = null;

        // Lays out for 500 ms, then renders at the element's actual size truncated to whole
        // pixels. A rectangle filled with the "Bg" resource is drawn first, because rendering the
        // content alone leaves its background transparent.
        void Snap(string file)
        {
            Pump(500);
            var fe = (System.Windows.FrameworkElement)w!.Content!;
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap((int)fe.ActualWidth, (int)fe.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            var bg = new System.Windows.Shapes.Rectangle { Width = fe.ActualWidth, Height = fe.ActualHeight, Fill = (System.Windows.Media.Brush)w!.FindResource("Bg") };
            bg.Measure(new System.Windows.Size(fe.ActualWidth, fe.ActualHeight));
            bg.Arrange(new System.Windows.Rect(0, 0, fe.ActualWidth, fe.ActualHeight));
            rtb.Render(bg);
            rtb.Render(fe);
            var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
            png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            using var fs = File.Create(Path.Combine(root, file));
            png.Save(fs);
        }

        MainWindow Open()
        {
            // Placed far off screen, not activated and kept out of the taskbar, at a fixed
            // 1000×660 so every picture has the same size.
            var window = new MainWindow(new Switcher(env)) { ShowActivated = false, ShowInTaskbar = false, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual, Left = -32000, Top = -32000, Width = 1000, Height = 660 };
            window.Show();
            return window;
        }

        try
        {
            // Welcome screen (no accounts yet)
            w = Open();
            // No account has been saved yet, so the window opens on its welcome screen.
            Snap("1-welcome.png");
            w!.Close();

            // Two saved accounts
            sw.SaveCurrent("Main");
            // Changing the id before the second save makes SaveCurrent create a second account
            // instead of returning the first.
            EpicRegistry.SetAccountId(@"Software\Flipr-Preview\Identifiers", "ID_ALT");
            sw.SaveCurrent("Rocket League");
            // Restores ID_MAIN so the first account shows as the signed-in one.
            EpicRegistry.SetAccountId(@"Software\Flipr-Preview\Identifiers", "ID_MAIN");
            sw.Settings.SelectedId = sw.Settings.Accounts[0].Id;
            // Saved before Open, because the new window reads the selection from disk.
            sw.Save();

            w = Open();
            Snap("2-account.png");

            // Each of the three screens is shown, captured and then closed with PreviewClose
            // before the next one.
            w.PreviewSafety();
            Snap("3-safety.png");
            w.PreviewClose();

            w.PreviewName();
            Snap("4-name.png");
            w.PreviewClose();

            w.PreviewSettings();
            Snap("5-settings.png");
            w.PreviewClose();

            // The open window does not see this change, so it is closed and a new one reads the
            // new selection.
            sw.Settings.SelectedId = sw.Settings.Accounts[1].Id;
            sw.Save();
            w.Close();
            w = Open();
            Snap("6-other-account.png");
            w.Close();
        }
        finally
        {
            // The cleanup ignores exceptions so it cannot replace one thrown from the try.
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Flipr-Preview", false); } catch { }
        }
        // Preview always returns 0 when it finishes; an exception leaves the method instead.
        return 0;
    }
}
