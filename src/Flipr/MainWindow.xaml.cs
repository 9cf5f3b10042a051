using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Flipr;

public partial class MainWindow : Window
{
    static readonly string[] Swatch = ["#60A5FA", "#34D399", "#FBBF24", "#F472B6", "#A78BFA", "#F87171"];

    /// <summary>An account in the list.</summary>
    public sealed record Row(Account Account, Brush Color, string Mark);

    /// <summary>A card of the selected account: Epic Games (no game) or an installed game.</summary>
    public sealed record Card(string Name, Game? Game, ImageSource? Icon)
    {
        public string Letter => Name[..1];
        public Visibility Tile => Icon == null ? Visibility.Visible : Visibility.Collapsed;
    }

    readonly Switcher sw;
    readonly DispatcherTimer signIn = new() { Interval = TimeSpan.FromSeconds(1) };
    bool listing;

    public MainWindow(Switcher switcher)
    {
        sw = switcher;
        InitializeComponent();
        signIn.Tick += (_, _) => Try(CheckSignIn);
        Try(() => sw.ImportOld());
        Try(Refresh);
    }

    Account? Selected => sw.Find(sw.Settings.SelectedId ?? "") ?? sw.Settings.Accounts.FirstOrDefault();

    /// <summary>Brings the window forward, restored if minimized: a second start of Flipr asks for it.</summary>
    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
        Topmost = true;   // Windows brings a window forward from another process's request only like this
        Topmost = false;
    }

    // The screens that SelfTest.Preview takes pictures of.
    public void PreviewSafety() => AskSafety(() => { });

    public void PreviewName() => SaveSignedIn();

    public void PreviewSettings() => ShowSettings();

    public void PreviewClose() => Overlay.Visibility = Visibility.Collapsed;

    void Refresh()
    {
        var (_, unsaved, current) = sw.CheckNewSignIn();
        var selected = Selected;
        listing = true;
        AccountList.ItemsSource = sw.Settings.Accounts.Select(a => new Row(a, Paint(a.Color ?? "#9CA3AF"), a.Id == current?.Id ? "signed in" : "")).ToList();
        AccountList.SelectedIndex = selected == null ? -1 : sw.Settings.Accounts.IndexOf(selected);
        listing = false;
        SaveSignedInButton.Visibility = unsaved ? Visibility.Visible : Visibility.Collapsed;
        ShowSelected();
    }

    void ShowSelected()
    {
        var account = Selected;
        Welcome.Visibility = account == null ? Visibility.Visible : Visibility.Collapsed;
        AccountView.Visibility = account == null ? Visibility.Collapsed : Visibility.Visible;
        if (account == null) return;
        AccountTitle.Text = account.Name;
        Cards.ItemsSource = sw.Games().Select(g => new Card(g.Name, g, Shell.FileIcon(g.ExePath, 96))).Prepend(new Card("Epic Games", null, null)).ToList();
    }

    void AccountList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!listing && AccountList.SelectedItem is Row row) Try(() => { sw.Select(row.Account.Id); ShowSelected(); });
    }

    void Play_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } account || ((FrameworkElement)sender).DataContext is not Card card) return;
        Try(() => Safely(() =>
        {
            sw.SwitchTo(account, card.Game);
            Status.Text = card.Game == null ? $"Epic Games is on {account.Name}." : $"Starting {card.Name} on {account.Name}.";
            Refresh();
        }));
    }

    void Shortcut_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } account || ((FrameworkElement)sender).DataContext is not Card card) return;
        Try(() =>
        {
            var name = Shell.SafeFileName($"{card.Name} ({account.Name})") + ".lnk";
            Shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name),
                Environment.ProcessPath ?? "", Shell.ShortcutArgs(account, card.Game?.AppName), card.Icon == null ? "" : card.Game!.ExePath,
                card.Game == null ? $"Epic Games on {account.Name}" : $"{card.Name} on {account.Name}");
            Status.Text = $"\"{name}\" is on your desktop.";
        });
    }

    void SaveSignedIn_Click(object sender, RoutedEventArgs e) => SaveSignedIn();

    void Settings_Click(object sender, RoutedEventArgs e) => ShowSettings();

    /// <summary>Signs Epic out for another account, then waits for it to sign in.</summary>
    void AddAccount_Click(object sender, RoutedEventArgs e) => Try(() => Safely(() =>
    {
        sw.SignOutForNewAccount();
        Refresh();
        Ask("Sign in to Epic Games", "Epic Games is open at its sign-in. Sign in there with the other account; Flipr notices when you have.",
            ("Stop waiting", signIn.Stop));
        signIn.Start();
    }));

    void CheckSignIn()
    {
        var (signedIn, _, saved) = sw.CheckNewSignIn();
        if (!signedIn) return;
        signIn.Stop();
        PreviewClose();
        if (saved == null) SaveSignedIn();
        else
        {
            sw.Select(saved.Id);
            Refresh();
        }
    }

    /// <summary>Asks for a name and saves the account Epic is signed in to, then goes on with then.</summary>
    void SaveSignedIn(Action? then = null) => AskName("Name this account", "", name =>
    {
        sw.Select(sw.SaveCurrent(name).Id);
        Refresh();
        then?.Invoke();
    });

    /// <summary>Goes on with then, after offering to save an account that Epic is signed in to and Flipr hasn't saved.</summary>
    void Safely(Action then)
    {
        if (sw.SignedInUnsaved()) AskSafety(then);
        else then();
    }

    void AskSafety(Action then) =>
        Ask("Save this account first?",
            "Epic Games is signed in to an account that Flipr hasn't saved. Going on signs it out, and its sign-in would be lost. Save it first?",
            ("Save it first", () => SaveSignedIn(then)), ("Cancel", () => { }));

    void AskName(string title, string name, Action<string> done)
    {
        Ask(title, "Shown in Flipr and in the names of its desktop shortcuts.", ("Save", () => done(NameBox.Text)), ("Cancel", () => { }));
        NameBox.Text = name;
        NameBox.Visibility = Visibility.Visible;
        NameBox.Focus();
        NameBox.SelectAll();
    }

    void ShowSettings()
    {
        if (Selected is not { } account) return;
        Ask(account.Name, "Its colour:",
            ("Rename", () => AskName("Rename this account", account.Name, name => { sw.Rename(account, name); Refresh(); })),
            ("Remove", () => Ask($"Remove {account.Name}?", "Flipr forgets this account, its saved sign-in and its desktop shortcuts. The Epic Games account itself stays.",
                ("Remove", () => Remove(account)), ("Cancel", () => { }))),
            ("Close", () => { }));
        foreach (var color in Swatch)
        {
            var swatch = new Button { Width = 32, Height = 32, Padding = new Thickness(0), Background = Paint(color), BorderThickness = new Thickness(account.Color == color ? 3 : 0) };
            swatch.Click += (_, _) => Try(() => { sw.SetColor(account, color); Refresh(); ShowSettings(); });
            Swatches.Children.Add(swatch);
        }
        Swatches.Visibility = Visibility.Visible;
    }

    void Remove(Account account)
    {
        foreach (var shortcut in Shell.FliprShortcuts().Where(s => s.AccountId == account.Id)) File.Delete(shortcut.Path);
        sw.Remove(account);
        Refresh();
    }

    /// <summary>Shows the dialog over the window; each button closes it, then does its part.</summary>
    void Ask(string title, string text, params (string Label, Action Act)[] buttons)
    {
        DialogTitle.Text = title;
        DialogText.Text = text;
        NameBox.Visibility = Swatches.Visibility = Visibility.Collapsed;
        Swatches.Children.Clear();
        DialogButtons.Children.Clear();
        foreach (var (label, act) in buttons)
        {
            var button = new Button { Content = label };
            button.Click += (_, _) => { PreviewClose(); Try(act); };
            DialogButtons.Children.Add(button);
        }
        Overlay.Visibility = Visibility.Visible;
    }

    /// <summary>Runs a job of the window: a FliprException's message is shown as it is; anything else is logged and shown briefly.</summary>
    void Try(Action job)
    {
        try { job(); }
        catch (FliprException ex) { Ask("Flipr", ex.Message, ("OK", () => { })); }
        catch (Exception ex)
        {
            App.Log("window", ex);
            Status.Text = $"Something went wrong: {ex.Message}";
        }
    }

    static Brush Paint(string color) => (Brush)new BrushConverter().ConvertFromString(color)!;
}
