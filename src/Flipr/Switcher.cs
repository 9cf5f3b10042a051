using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Flipr;

/// <summary>Flipr's accounts, and switching the launcher between them: each account's login is
/// saved encrypted, and put back into the launcher's GameUserSettings.ini and registry.</summary>
public sealed class Switcher
{
    const string LauncherUrl = "com.epicgames.launcher://";
    static readonly Regex Header = new(@"^[ \t]*\[([^\]\r\n]*)\][^\n]*\n?", RegexOptions.Multiline);
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    readonly EpicEnv env;

    public Settings Settings { get; private set; } = new();

    public Switcher(EpicEnv env)
    {
        this.env = env;
        Reload();
    }

    string AccountsFile => Path.Combine(env.DataDir, "accounts.json");

    string LoginFile(Account account) => Path.Combine(env.DataDir, "logins", account.Id + ".bin");

    public List<Game> Games() => Game.Scan(env.ManifestsDir);

    public Account? Find(string id) => Settings.Accounts.FirstOrDefault(a => a.Id == id);

    /// <summary>Reads accounts.json again. A missing file is no accounts; one that can't be read keeps the accounts known.</summary>
    public void Reload()
    {
        try
        {
            using var file = OpenAccounts(FileMode.Open);
            Settings = Read(file);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { Settings = new(); }
        catch (Exception ex) when (ex is IOException or JsonException) { }
    }

    /// <summary>Writes Settings as it is.</summary>
    public void Save() => Update(null);

    public Account? Current() => CheckNewSignIn().Account;

    public bool SignedInUnsaved() => CheckNewSignIn().Unsaved;

    /// <summary>Whether the launcher is signed in, whether to an account Flipr hasn't saved, and the saved account it is.</summary>
    public (bool SignedIn, bool Unsaved, Account? Account) CheckNewSignIn()
    {
        var live = Live();
        var account = live.IsSignedIn ? Settings.Accounts.FirstOrDefault(a => a.EpicId == live.AccountId) : null;
        return (live.IsSignedIn, live.IsSignedIn && account == null, account);
    }

    /// <summary>Saves the login the launcher is signed in to; an account saved already just gets it refreshed.</summary>
    public Account SaveCurrent(string name)
    {
        var live = Live();
        if (!live.IsSignedIn) throw new FliprException("Epic Games isn't signed in to an account. Sign in there first, then save it.");
        return Store(live, name);
    }

    public void SwitchTo(Account account, Game? game = null)
    {
        var login = SavedLogin(account);
        if (Current()?.Id != account.Id)
        {
            Leave();
            WriteLive(login);
        }
        env.Open(game?.LaunchUrl ?? LauncherUrl);
    }

    /// <summary>Signs the launcher out, so that another account can sign in there.</summary>
    public void SignOutForNewAccount()
    {
        if (SignedInUnsaved()) throw new FliprException("Epic Games is signed in to an account Flipr hasn't saved. Save it first, or it would be lost.");
        Leave();
        WriteLive(new EpicLogin("", []));
        env.Open(LauncherUrl);
    }

    public void Rename(Account account, string name) => Change(account, (s, a) => a.Name = CleanName(name, s.Accounts.IndexOf(a) + 1));

    public void SetColor(Account account, string? color) => Change(account, (_, a) => a.Color = color);

    public void Remove(Account account)
    {
        Update(s => s.Accounts.RemoveAll(a => a.Id == account.Id));
        File.Delete(LoginFile(account));
    }

    public void Select(string id) => Update(s => s.SelectedId = id);

    /// <summary>Changes the account with that account's Id, as accounts.json has it now.</summary>
    void Change(Account account, Action<Settings, Account> change) =>
        Update(s => { if (s.Accounts.Find(a => a.Id == account.Id) is { } found) change(s, found); });

    /// <summary>The account a shortcut was made for: by Flipr's id, else by the Epic account, else by the name in the shortcut.</summary>
    public Account? FindForShortcut(string accountId, string? epicId, string? nameInShortcut) =>
        Find(accountId)
        ?? (string.IsNullOrEmpty(epicId) ? null : Settings.Accounts.FirstOrDefault(a => a.EpicId == epicId))
        ?? (nameInShortcut == null ? null : Settings.Accounts.FirstOrDefault(a => string.Equals(a.Name, nameInShortcut, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Brings over the signed-in profiles of the old switcher that aren't saved yet.</summary>
    public int ImportOld()
    {
        if (!Directory.Exists(env.OldProfilesDir)) return 0;
        int count = 0;
        foreach (var dir in Directory.GetDirectories(env.OldProfilesDir))
        {
            var idFile = Path.Combine(dir, "reg_id.txt");
            if (!File.Exists(idFile)) continue;
            var login = ReadLogin(Path.Combine(dir, "Saved"), File.ReadAllText(idFile).Trim());
            if (!login.IsSignedIn || Settings.Accounts.Any(a => a.EpicId == login.AccountId)) continue;
            Store(login, Path.GetFileName(dir));
            count++;
        }
        return count;
    }

    Account Store(EpicLogin login, string name)
    {
        Account? account = null;
        Update(s =>
        {
            account = s.Accounts.FirstOrDefault(a => a.EpicId == login.AccountId);
            if (account == null)
                s.Accounts.Add(account = new Account { Id = Guid.NewGuid().ToString("N"), Name = CleanName(name, s.Accounts.Count + 1), EpicId = login.AccountId });
            Directory.CreateDirectory(Path.GetDirectoryName(LoginFile(account))!);
            File.WriteAllBytes(LoginFile(account), Vault.Protect(JsonSerializer.SerializeToUtf8Bytes(login)));
        });
        return account!;
    }

    /// <summary>Gets ready to change the launcher's account: stops for a running game, keeps the newest
    /// login of the account signed in now when it is a saved one, and closes the launcher.</summary>
    void Leave()
    {
        if (env.RunningGame(Games()) is { } running)
            throw new FliprException($"{running} is running. Close it first, then switch.");
        if (Current() != null) Store(Live(), "");   // a saved account keeps its name
        env.CloseLauncher();
    }

    EpicLogin SavedLogin(Account account)
    {
        try { return JsonSerializer.Deserialize<EpicLogin>(Vault.Unprotect(File.ReadAllBytes(LoginFile(account))))!; }
        catch (Exception ex) when (ex is IOException or CryptographicException or JsonException)
        {
            throw new FliprException($"Flipr can't read the saved login of \"{account.Name}\". Remove it, then add the account again.");
        }
    }

    EpicLogin Live() => ReadLogin(env.LauncherSaved, EpicRegistry.AccountId(env.RegistryPath));

    static string[] IniFiles(string saved) =>
    [
        Path.Combine(saved, "Config", "WindowsEditor", "GameUserSettings.ini"),
        Path.Combine(saved, "Config", "Windows", "GameUserSettings.ini"),
    ];

    /// <summary>The login in the launcher's file under saved: the WindowsEditor copy when there is one.</summary>
    static EpicLogin ReadLogin(string saved, string accountId)
    {
        var sections = new Dictionary<string, string>();
        var file = IniFiles(saved).FirstOrDefault(File.Exists);
        if (file != null)
            foreach (var (name, _, body) in Split(File.ReadAllText(file)))
                if (name != null && EpicLogin.LoginSections.Contains(name)) sections.TryAdd(name, body);
        return new EpicLogin(accountId, sections);
    }

    /// <summary>Puts a login into the launcher: its sections in place of the login sections of each copy
    /// of the file, every other byte as it was, and its account id into the registry.</summary>
    void WriteLive(EpicLogin login)
    {
        foreach (var file in IniFiles(env.LauncherSaved).Where(File.Exists))
        {
            string text;
            Encoding encoding;
            using (var reader = new StreamReader(file, new UTF8Encoding(false), true))
            {
                text = reader.ReadToEnd();
                encoding = reader.CurrentEncoding;
            }
            var left = EpicLogin.LoginSections.Where(login.Sections.ContainsKey).ToList();
            var sb = new StringBuilder();
            foreach (var (name, header, body) in Split(text))
            {
                if (name == null || !EpicLogin.LoginSections.Contains(name)) sb.Append(header).Append(body);
                else if (left.Remove(name)) sb.Append(Section(name, login.Sections[name]));
            }
            foreach (var name in left)
            {
                if (sb.Length > 0 && sb[^1] != '\n') sb.Append("\r\n");
                sb.Append(Section(name, login.Sections[name]));
            }
            File.WriteAllText(file, sb.ToString(), encoding);
        }
        EpicRegistry.SetAccountId(env.RegistryPath, login.AccountId);
    }

    static string Section(string name, string body) => $"[{name}]\r\n" + body.ReplaceLineEndings("\r\n");

    /// <summary>An ini file's text in sections, each from its header line to the next header; the text before the first header has no name.</summary>
    static List<(string? Name, string Header, string Body)> Split(string text)
    {
        var headers = Header.Matches(text);
        var parts = new List<(string?, string, string)> { (null, "", text[..(headers.Count > 0 ? headers[0].Index : text.Length)]) };
        for (int i = 0; i < headers.Count; i++)
        {
            var h = headers[i];
            int end = i + 1 < headers.Count ? headers[i + 1].Index : text.Length;
            parts.Add((h.Groups[1].Value, h.Value, text[(h.Index + h.Length)..end]));
        }
        return parts;
    }

    /// <summary>Trimmed and cut to 32 characters; an empty name becomes "Account N".</summary>
    static string CleanName(string name, int n)
    {
        name = name.Trim();
        return name.Length == 0 ? $"Account {n}" : name[..Math.Min(name.Length, 32)];
    }

    /// <summary>Opens accounts.json for this process alone; while another has it, tries again for about two seconds.</summary>
    FileStream OpenAccounts(FileMode mode)
    {
        for (var until = DateTime.UtcNow.AddSeconds(2); ; Thread.Sleep(25))
        {
            try { return new FileStream(AccountsFile, mode, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException ex) when (ex is not FileNotFoundException and not DirectoryNotFoundException && DateTime.UtcNow < until) { }
        }
    }

    static Settings Read(FileStream file) => file.Length == 0 ? new() : JsonSerializer.Deserialize<Settings>(file) ?? new();

    /// <summary>Writes accounts.json, holding it throughout. A change is made to the accounts as the file has
    /// them now, so that another Flipr's save meanwhile isn't undone; with none, Settings is written as it is.</summary>
    void Update(Action<Settings>? change)
    {
        Directory.CreateDirectory(env.DataDir);
        using var file = OpenAccounts(FileMode.OpenOrCreate);
        var s = Settings;
        if (change != null)
        {
            try { s = Read(file); } catch (JsonException) { }
            change(s);
        }
        file.SetLength(0);
        JsonSerializer.Serialize(file, s, Json);
        Settings = s;
    }
}
