using Avalonia.Controls;
using Avalonia.Interactivity;
using SolnoRio.Loader.Core;

namespace SolnoRio.Loader.Views;

/// <summary>The dashboard: a card per game client, the global pickers, the status line and the memory warning.</summary>
public partial class DashboardView : UserControl
{
    public DashboardView() => InitializeComponent();

    DashboardViewModel? Dashboard => DataContext as DashboardViewModel;

    /// <summary>A card's mode picker: the mode picked is set, not the one the dashboard shows back.</summary>
    private void OnMode(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox { DataContext: GameClientProcess client, SelectedItem: string mode } && mode != client.BotMode)
            Dashboard?.SetBotMode(client, mode);
    }

    /// <summary>A card's map picker: the map picked is set; a new list of maps that leaves it out changes nothing.</summary>
    private void OnMap(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox { DataContext: GameClientProcess client, SelectedItem: MapEntry map } && map != client.SelectedMap)
            client.SelectedMap = map;
    }

    private void OnGlobalMode(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox { SelectedItem: string mode } box)
        {
            Dashboard?.SetAllBotModes(mode);
            box.SelectedItem = null;
        }
    }

    private void OnSp(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox { DataContext: GameClientProcess client, SelectedItem: SpChoice choice } && choice != client.WornSpChoice)
            Dashboard?.PutOnSp(client, choice);
    }

    private void OnSpOnAll(object? sender, RoutedEventArgs e) => Dashboard?.PutOnWornSpOnAll();

    private void OnEco(object? sender, RoutedEventArgs e)
    {
        if (sender is CheckBox { DataContext: GameClientProcess client } box)
        {
            box.IsChecked = client.PerformanceEnabled;
            Dashboard?.ToggleEco(client);
        }
    }
}
