namespace Flipr;

/// <summary>One account as its launcher has it: its configuration sections from
/// GameUserSettings.ini, and whether it holds a saved sign-in.</summary>
public sealed record EpicLogin(string AccountId, Dictionary<string, string> Sections)
{
    public static readonly string[] LoginSections = ["RememberMe", "Offline"];

    /// <summary>Signed in when the RememberMe section has a Data line longer
    /// than 20 characters.</summary>
    public bool IsSignedIn =>
        Sections.TryGetValue("RememberMe", out var remember)
        && DataLength(remember) > 20;

    static int DataLength(string body) => body
        .Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("Data=", StringComparison.OrdinalIgnoreCase))
        .Select(l => l.Length - 5).DefaultIfEmpty(0).Max();
}
