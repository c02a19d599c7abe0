using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.Accounts;
using SolnoRio.Stubs;

namespace SolnoRio.Loader;

/// <summary>The application: its theme, brushes and main window.</summary>
public partial class App : Application
{
    /// <summary>The OS secret store the licensing runtime and the sign-in vault keep their secrets in.</summary>
    public static ISecretStore SecretStore { get; set; }

    /// <summary>Game-account sign-in, for the settings screen's account editor.</summary>
    public GameforgeSignIn? GameforgeSignIn { get; private set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>Licensing, updates and error reports, started with the window; null before.</summary>
    public static LicensingStart Licensing { get; private set; }

    /// <summary>The settings, their saved profile, language and shortcuts, started with the window; null before.</summary>
    public static SettingsStart Settings { get; private set; }

    /// <summary>The dashboard over the game clients, started with the window; null before.</summary>
    public static DashboardStart Dashboard { get; private set; }

    public override void OnFrameworkInitializationCompleted()
    {
        SecretStore ??= new FileSecretStore(Path.Combine(LoaderLog.Directory, "secrets.json"));
        GameforgeSignIn = GameforgeStart.Create(SecretStore, GameforgeStart.AccountsFile);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // No game client is attached before the dashboard starts.
            Licensing = LicensingStart.ForThisBuild(SecretStore, () => Dashboard?.Idle ?? true);
            _ = Licensing.Host.StartAsync(CancellationToken.None).ContinueWith(start => LoaderLog.Error("licensing.start", start.Exception),
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
            desktop.Exit += (_, _) => Licensing.Dispose();
            Settings = new SettingsStart(Licensing.Gate, new ProfileStore(), Licensing.Host);
            Settings.Open(LoaderOptions.InitialSection);
            Settings.JoinGameAccount(GameforgeSignIn);
            Dashboard = DashboardStart.ForThisBuild(Settings, Licensing);
            Licensing.Names = () => Dashboard.Dashboard.AccountNames;
            desktop.MainWindow = new MainWindow(Settings, Dashboard.Dashboard, Licensing.Host)
            {
                WindowState = LoaderOptions.StartMinimized ? WindowState.Minimized : WindowState.Normal,
            };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
