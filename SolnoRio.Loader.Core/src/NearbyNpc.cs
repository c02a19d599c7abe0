namespace SolnoRio.Loader.Core;

/// <summary>An NPC in sight: its server id, NPC number and cell.</summary>
public sealed record NearbyNpc(int Id, int VNum, int X, int Y);
