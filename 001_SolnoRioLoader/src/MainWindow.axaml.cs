using Avalonia.Controls;

namespace SolnoRio.Loader;

/// <summary>The main window: the dashboard, the inventories and the settings as tabs.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
