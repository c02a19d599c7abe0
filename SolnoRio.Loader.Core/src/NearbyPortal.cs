namespace SolnoRio.Loader.Core;

/// <summary>A portal of the map in sight: its cell and the map it leads to (0 where the agent does not tell).</summary>
public sealed record NearbyPortal(int X, int Y, int To);
