using System.ComponentModel;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.Accounts;
using SolnoRio.Loader.Core.GameData;
using SolnoRio.Loader.Core.Licensing;

namespace SolnoRio.Loader;

/// <summary>
/// What the program starts for the settings: the pages of the feature catalogue with their values from the
/// saved profile (saved again at every change), their locks from the plan gate, the window's language, the
/// global shortcuts, the game names the name search reads, and the licensing host's lines and buttons.
/// </summary>
public sealed partial class SettingsStart : ObservableObject
{
    public const string LanguageKey = "qol.language";
    const string ShortcutKeys = "qol.shortcut";

    readonly PlanGate _gate;
    readonly string? _profileError;
    Func<GameNames> _names = () => GameNames.Empty;

    /// <summary>What the screen says above the page: a profile that was not read, and the shortcuts' problems.</summary>
    [ObservableProperty] string _notice = string.Empty;

    public SettingsStart(PlanGate gate, ProfileStore profile, LicensingHost? licensing = null)
    {
        _gate = gate;
        Profile = profile;
        Sections = FeatureCatalog.Sections.Select(section => new SectionViewModel(section)).ToList();
        Settings = new SettingsViewModel(Sections);
        _profileError = Load();
        foreach (var setting in Sections.SelectMany(section => section.AllSettings))
        {
            setting.PropertyChanged += (_, change) => Edited(setting, change);
            if (setting.HasNameSearch) setting.UseNames(() => _names());
        }
        Shortcuts = ShortcutTable.Read(Settings);
        if (licensing is not null) JoinLicensing(licensing);
        UiText.Changed += OnLanguageChanged;
        UiText.Use(Settings.Choice(LanguageKey));
        Lock();
        ShowNotice();
    }

    public IReadOnlyList<SectionViewModel> Sections { get; }

    /// <summary>The screen's model; also the <see cref="ISettingValues"/> the dashboard, shortcuts and runners read.</summary>
    public SettingsViewModel Settings { get; }

    public ISettingValues Values => Settings;

    public ProfileStore Profile { get; }

    /// <summary>The chords the shortcut settings give, read again whenever one of them changes.</summary>
    public ShortcutTable Shortcuts { get; private set; }

    /// <summary>The game names the name search reads: none until the dashboard gives the game's.</summary>
    public Func<GameNames> Names
    {
        get => _names;
        set
        {
            _names = value;
            foreach (var setting in Sections.SelectMany(section => section.AllSettings).Where(setting => setting.HasNameSearch))
                setting.UseNames(() => _names());
        }
    }

    /// <summary>Opens the page <paramref name="id"/> names, when there is one.</summary>
    public void Open(string? id)
    {
        if (id is not null && Settings.Find(id) is { } section) Settings.SelectedCategory = section;
    }

    SettingViewModel Setting(string key) => Settings.Find(key[..key.IndexOf('.')]).Find(key);

    /// <summary>The saved values over the defaults; the error's text when the profile was refused, and the defaults stay.</summary>
    string? Load()
    {
        IReadOnlyDictionary<string, JsonElement> saved;
        try
        {
            saved = Profile.Load();
        }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            LoaderLog.Error("settings.profile", error, new { Profile.Path });
            return error.Message;
        }
        foreach (var setting in Sections.SelectMany(section => section.AllSettings))
        {
            if (saved.TryGetValue(setting.Key, out var value)) setting.SetValue(value);
        }
        return null;
    }

    void Edited(SettingViewModel setting, PropertyChangedEventArgs change)
    {
        if (change.PropertyName is not (nameof(SettingViewModel.BoolValue) or nameof(SettingViewModel.TextValue)
            or nameof(SettingViewModel.Choice) or nameof(SettingViewModel.NumberValue))) return;
        if (setting.IsReadOnlySetting || setting.IsSecret || setting.IsAction) return;
        if (setting.Key == LanguageKey) UiText.Use(setting.Choice);
        if (setting.Key.StartsWith(ShortcutKeys, StringComparison.Ordinal))
        {
            Shortcuts = ShortcutTable.Read(Settings);
            ShowNotice();
        }
        try
        {
            Profile.Save(Sections);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LoaderLog.Error("settings.save", error, new { Profile.Path });
        }
    }

    void Lock()
    {
        foreach (var section in Sections) section.LockedReason = UiText.T(_gate.LockedReason(section.Id) ?? "");
    }

    void OnLanguageChanged()
    {
        Lock();
        ShowNotice();
    }

    void ShowNotice()
    {
        var lines = new List<string>();
        if (_profileError is not null)
            lines.Add(UiText.F("Your saved settings could not be read ({0}); the defaults are used, and the next change replaces them.", _profileError));
        lines.AddRange(Shortcuts.Problems);
        Notice = string.Join(Environment.NewLine, lines);
    }

    /// <summary>The vault entry of the game account the accounts page signs in.</summary>
    public const string GameAccountId = "player";

    /// <summary>
    /// The game-account editor on the accounts page: the typed pair signs the player in once and
    /// the game accounts it holds are listed; the password box is emptied after each try.
    /// </summary>
    public void JoinGameAccount(GameforgeSignIn signIn)
    {
        var (email, password, remember, shown) = (Setting("accounts.gameEmail"), Setting("accounts.gamePassword"),
            Setting("accounts.gameRemember"), Setting("accounts.gameAccounts"));
        // The line said last is read again in the window's language when that changes.
        Func<string>? said = null;
        UiText.Changed += () => { if (said is not null) shown.SetReadOnlyText(said()); };
        Setting("accounts.gameSignIn").ActionCommand = new AsyncRelayCommand(async () =>
        {
            // A password is never empty: nothing typed is no sign-in.
            var result = string.IsNullOrEmpty(password.TextValue)
                ? GameforgeResult<IReadOnlyList<GameAccount>>.Fail(GameforgeFailure.WrongCredentials)
                : await signIn.SignInAsync(GameAccountId, SignInReason.Player, new GameforgeCredentials(email.TextValue ?? "",
                    new GameforgePassword(password.TextValue), remember.BoolValue), CancellationToken.None);
            password.TextValue = "";
            said = () => result.Succeeded
                ? string.Join(", ", result.Value!.Select(account => account.DisplayName))
                : string.Format(UiText.T("Not signed in: {0}."), result.Failure);
            shown.SetReadOnlyText(said());
        });
        Setting("accounts.gameSignOut").ActionCommand = new AsyncRelayCommand(async () =>
        {
            await signIn.SignOutAsync(GameAccountId, CancellationToken.None);
            said = () => UiText.T("Signed out.");
            shown.SetReadOnlyText(said());
        });
    }

    /// <summary>The licensing host's state, sign-in, key and update lines, and its buttons, on the accounts and updates pages.</summary>
    void JoinLicensing(LicensingHost licensing)
    {
        var key = Setting("accounts.key");
        Setting("accounts.signInNow").ActionCommand = new AsyncRelayCommand(() => licensing.SignInAsync(CancellationToken.None));
        Setting("accounts.signOut").ActionCommand = new RelayCommand(licensing.SignOut);
        Setting("accounts.redeem").ActionCommand = new AsyncRelayCommand(() => licensing.RedeemAsync(key.TextValue ?? "", CancellationToken.None));
        Setting("updates.check").ActionCommand = new AsyncRelayCommand(() => licensing.CheckAsync(download: true, CancellationToken.None));
        Setting("updates.install").ActionCommand = new RelayCommand(() => licensing.Install());
        // The host can change from a timer's thread: the lines are written on the window's.
        licensing.Changed += () =>
        {
            if (Dispatcher.UIThread.CheckAccess()) ShowLicensing(licensing);
            else Dispatcher.UIThread.Post(() => ShowLicensing(licensing));
        };
        ShowLicensing(licensing);
    }

    void ShowLicensing(LicensingHost licensing)
    {
        Setting("accounts.licence").SetReadOnlyText(licensing.StateText);
        Setting("accounts.signIn").SetReadOnlyText(licensing.SignInText);
        Setting("accounts.keyStatus").SetReadOnlyText(licensing.KeyText);
        Setting("updates.status").SetReadOnlyText(licensing.UpdateText);
        // A new plan may open or close pages.
        Lock();
    }
}
