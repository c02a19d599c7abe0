namespace SolnoRio.Loader.Core;

/// <summary>The runner that takes an account to a map fit for its level.</summary>
public sealed class LevelTripRunner;
