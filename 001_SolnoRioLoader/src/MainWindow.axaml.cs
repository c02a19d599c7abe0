using Avalonia.Controls;
using SolnoRio.Loader.Core;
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

    private void ShowHeaders() => SettingsTab.Header = UiText.T("Settings");
}
