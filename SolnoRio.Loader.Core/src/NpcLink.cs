namespace SolnoRio.Loader.Core;

/// <summary>
/// A teleporter: the map it stands on, its server id, the run type and subtype of its menu that
/// asks for the map, and the cell it stands on when known.
/// </summary>
public sealed record NpcLink(int From, int Npc, int RunType, int RunSubtype, Position? At = null);
