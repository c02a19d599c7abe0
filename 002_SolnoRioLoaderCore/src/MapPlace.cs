namespace SolnoRio.Loader.Core;

/// <summary>The map the character stands on.</summary>
public sealed record MapPlace(int Id);
