namespace SolnoRio.Loader.Core;

/// <summary>
/// One of the bags the inventory tabs can pick between.
/// </summary>
public sealed record InventoryBagChoice(int Type, string Label, bool IsSelected);
