namespace SolnoRio.Loader.Core;

/// <summary>A cell of a map.</summary>
public sealed record Position(int X, int Y);
