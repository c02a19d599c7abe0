using Avalonia.Controls;
using SolnoRio.Loader.Core;

namespace SolnoRio.Loader.Views;

/// <summary>The settings screen: the headings and pages on the left, the page chosen on the right.</summary>
public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();

    /// <summary>A heading chosen in the tree opens its first page; a page opens itself.</summary>
    private void OnTreeSelection(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not SettingsStart start || Tree.SelectedItem is not SettingsNode node) return;
        if (node.IsGroup) start.Settings.SelectedGroup = node;
        else start.Settings.SelectedPage = node;
    }
}
