namespace SolnoRio.Loader.Core;

/// <summary>A portal of a map: the map, its cell and the map it leads to (0 while that is not known).</summary>
public record Portal(int Map, int X, int Y, int To);
