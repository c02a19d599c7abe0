namespace SolnoRio.Loader.Core;

/// <summary>The maps each level trains on, read from the game data.</summary>
public sealed class LevelMaps;
