namespace SolnoRio.Loader.Core;

/// <summary>
/// One hop of a route: a portal, or with <see cref="Npc"/> set a teleporter of the map that sends
/// the character to <see cref="Portal.To"/> (its cell then is where it stands, 0,0 when unknown).
/// </summary>
public sealed record RouteHop(int Map, int X, int Y, int To, NpcLink? Npc = null) : Portal(Map, X, Y, To);
