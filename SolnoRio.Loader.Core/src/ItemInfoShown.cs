namespace SolnoRio.Loader.Core;

/// <summary>The item information the server showed: its kind (3 for gear) and its values in order.</summary>
public sealed record ItemInfoShown(int Type, IReadOnlyList<long> Values);
