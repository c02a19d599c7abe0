namespace SolnoRio.Loader.Core;

/// <summary>
/// A drop on the ground: its drop id, item number, cell, the character it belongs to (0 or below
/// for nobody), and whether it is a quest item.
/// </summary>
public sealed record NearbyItem(int DropId, int VNum, int X, int Y, int OwnerId, bool Quest);
