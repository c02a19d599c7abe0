namespace SolnoRio.Loader.Core;

/// <summary>How a trip may travel: with the teleporter NPCs or by portals alone.</summary>
public sealed record TravelOptions(bool Teleporters = true);
