using Avalonia.Controls;
using Avalonia.Threading;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.Licensing;
using SolnoRio.Loader.Views;

namespace SolnoRio.Loader;

/// <summary>The main window: the dashboard, the inventories and the settings as tabs.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    /// <summary>The inventories tab's view model, the dashboard's <c>Inventories</c>: the dashboard sets it.</summary>
    public InventoriesViewModel? Inventories
    {
        get => InventoriesPage.DataContext as InventoriesViewModel;
        set => InventoriesPage.DataContext = value;
    }

    /// <summary>The window with the settings screen in its Settings tab, the tab's header in the window's language.</summary>
    public MainWindow(SettingsStart settings) : this()
    {
        SettingsTab.Content = new SettingsView { DataContext = settings };
        ShowHeaders();
        UiText.Changed += ShowHeaders;
        Closed += (_, _) => UiText.Changed -= ShowHeaders;
    }

    /// <summary>
    /// The window of the running program: the dashboard in its first tab, its inventories in the
    /// inventories tab, the settings in theirs; closing the window shuts the dashboard down. Once the
    /// licensing host starts an update's installer, the window closes so the program exits for it.
    /// </summary>
    public MainWindow(SettingsStart settings, DashboardViewModel dashboard, LicensingHost? licensing = null) : this(settings)
    {
        DashboardPage.DataContext = dashboard;
        // A settings page named on the command line opens the settings; otherwise the dashboard shows.
        Tabs.SelectedItem = LoaderOptions.InitialSection is null ? DashboardTab : SettingsTab;
        Inventories = dashboard.Inventories;
        Closed += (_, _) => dashboard.Shutdown();
        if (licensing is not null)
            licensing.InstallStarted += () => Dispatcher.UIThread.Post(Close);
    }

    private void ShowHeaders() => SettingsTab.Header = UiText.T("Settings");
}
