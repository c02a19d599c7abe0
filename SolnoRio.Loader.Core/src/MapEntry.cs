namespace SolnoRio.Loader.Core;

/// <summary>A map, by its id and its name.</summary>
public sealed record MapEntry( int Id, string Name );
