namespace SolnoRio.Loader.Core;

/// <summary>The switches set once for every account: security, cheats and eco mode.</summary>
public sealed record SharedSwitches(bool Security = false, bool Cheat = false, bool Eco = false);
