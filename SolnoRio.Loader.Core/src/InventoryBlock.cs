namespace SolnoRio.Loader.Core;

/// <summary>One character's card on the inventories screen: its name, the bag shown ("Main 12/48") and that bag's slots.</summary>
public sealed record InventoryBlock(string Name, string Detail, IReadOnlyList<InventoryCell> Cells);
