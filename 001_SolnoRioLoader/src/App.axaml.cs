using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace SolnoRio.Loader;

/// <summary>The application: its theme, brushes and main window.</summary>
public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow
            {
                WindowState = LoaderOptions.StartMinimized ? WindowState.Minimized : WindowState.Normal,
            };
        base.OnFrameworkInitializationCompleted();
    }
}
