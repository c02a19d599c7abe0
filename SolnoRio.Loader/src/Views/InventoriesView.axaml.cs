using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace SolnoRio.Loader.Views;

/// <summary>Code-behind handling clicks on item cells and bag buttons.</summary>
public partial class InventoriesView : UserControl
{
    /// <summary>Initializes this instance.</summary>
    public InventoriesView() { InitializeComponent(); }

    /// <summary>Handles a click on a cell: drops it onto the picked slot, or lists its valid actions.</summary>
    private async void OnCellReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is Border { DataContext: SolnoRio.Loader.Core.InventoryCell cell } border
            && DataContext is SolnoRio.Loader.Core.InventoriesViewModel viewModel)
        {
            // DropAsync always runs first. The menu opens only when no drop happened and the
            // clicked cell holds an item, so an empty cell gives no menu.
            if (!await viewModel.DropAsync(cell) && cell.VNum.HasValue)
            {
                MenuFlyout menu = new();
                // Off is shown as "Take off"; every other act uses its enum name, in the window's language.
                foreach (SolnoRio.Loader.Core.InventoryAct act in SolnoRio.Loader.Core.InventoryBoard.Acts(cell))
                    menu.Items.Add(Item(SolnoRio.Loader.Core.UiText.T(act == SolnoRio.Loader.Core.InventoryAct.Off ? "Take off" : act.ToString()),
                        () => _ = viewModel.ActAsync(cell, act)));
                // Move only marks this cell as picked; the next cell click completes it through
                // DropAsync.
                if (SolnoRio.Loader.Core.InventoryBoard.CanMove(cell)) menu.Items.Add(Item(SolnoRio.Loader.Core.UiText.T("Move"), () => viewModel.Pick(cell)));
                menu.ShowAt(border);
            }
        }
    }

    /// <summary>Creates a flyout item running the given action.</summary>
    private static MenuItem Item(string header, Action run) { MenuItem item = new() { Header = header }; item.Click += (_, _) => run(); return item; }

    /// <summary>Switches which inventory block is shown.</summary>
    private void OnBagClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Button button && button.DataContext is SolnoRio.Loader.Core.InventoryBagChoice bag
            && DataContext is SolnoRio.Loader.Core.InventoriesViewModel viewModel)
            viewModel.SelectedBag = bag.Type;
    }
}
