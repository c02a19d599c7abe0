namespace SolnoRio.Loader.Core;

/// <summary>
/// One bag of the inventory: its type (0 equipment, 1 main, 2 etc, 3 miniland, 6 specialist,
/// 7 costume, 8 worn), its number of slots and the items in it.
/// </summary>
public sealed record BagContent(int Type, int Slots, IReadOnlyList<ItemEntry> Items);
