using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using SolnoRio.Loader.Core;

namespace SolnoRio.Loader;

/// <summary>The application: its theme, brushes and main window.</summary>
public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>Licensing, updates and error reports, started with the window; null before.</summary>
    public static LicensingStart Licensing { get; private set; }

    public override void OnFrameworkInitializationCompleted()
    {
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
