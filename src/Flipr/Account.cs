namespace Flipr;

/// <summary>One saved account, as Flipr lists it. Its login is kept apart, encrypted.</summary>
public sealed class Account
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string EpicId { get; set; } = "";
    public string? Color { get; set; }
}

/// <summary>What Flipr keeps in accounts.json.</summary>
public sealed class Settings
{
    public List<Account> Accounts { get; set; } = [];
    public string? SelectedId { get; set; }
}
