using Avalonia.Controls;
using SolnoRio.Loader.Core;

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
}
