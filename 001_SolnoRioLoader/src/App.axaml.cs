using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.Accounts;

namespace SolnoRio.Loader;

/// <summary>The application: its theme, brushes and main window.</summary>
public partial class App : Application
{
    /// <summary>The OS secret store the sign-in vault keeps sessions in; set before the app starts.</summary>
    public static ISecretStore? SecretStore { get; set; }

    /// <summary>Game-account sign-in, for the settings screen's account editor; null without a secret store.</summary>
    public GameforgeSignIn? GameforgeSignIn { get; private set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>Licensing, updates and error reports, started with the window; null before.</summary>
    public static LicensingStart Licensing { get; private set; }

    public override void OnFrameworkInitializationCompleted()
    {
        if (SecretStore is not null)
            GameforgeSignIn = GameforgeStart.Create(SecretStore, GameforgeStart.AccountsFile);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            Licensing = LicensingStart.ForThisBuild();
            _ = Licensing.Host.StartAsync(CancellationToken.None).ContinueWith(start => LoaderLog.Error("licensing.start", start.Exception),
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
            desktop.Exit += (_, _) => Licensing.Dispose();
            desktop.MainWindow = new MainWindow
            {
                WindowState = LoaderOptions.StartMinimized ? WindowState.Minimized : WindowState.Normal,
            };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
