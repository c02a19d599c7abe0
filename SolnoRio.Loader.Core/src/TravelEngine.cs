using System.Collections.Concurrent;
using System.Globalization;

namespace SolnoRio.Loader.Core;

/// <summary>A key's travel needs, all the shell has read out of the game (<see cref="TravelSituation"/>).</summary>
/// <param name="Context">The key's action context.</param>
/// <param name="Self">Where the character stands.</param>
/// <param name="Target">The wanted map id.</param>
/// <param name="Graph">The <see cref="PortalGraph"/> the shell keeps.</param>
/// <param name="Grid">The walkable cells of the map, to tuck the walks.</param>
/// <param name="Avoid">The portals a lure got shut.</param>
/// <param name="Npcs">The npcs on screen, to see a teleporter.</param>
/// <param name="NowMs">The millisecond clock.</param>
/// <param name="Teleporters">Whether teleporters may be used.</param>
/// <param name="Side">The map's safe side: portals of the bad one stay off limits (null keeps every one).</param>
public sealed record TravelSituation(ActionContext Context, Position Self, int Target, PortalGraph Graph,
    MapGrid? Grid, Func<int, bool>? Avoid = null, IReadOnlyList<NearbyNpc>? Npcs = null, long NowMs = 0, bool Teleporters = true,
    GridSide? Side = null);

/// <summary>
/// Carries a character from any map to any wanted map: one route hop at a time, a portal taken, a teleporter
/// held, or nothing while one of the answers it joins is still being waited for. A pure decision kernel: the
/// shell answers its <see cref="EngineDecision.Request"/> and hands back what the game did. With a grid given,
/// walks are tucked along it (null grid: no tucking).
/// </summary>
public static class TravelEngine
{
    /// <summary>close enough to take a portal (1 cell).</summary>
    public const int PortalRange = 1;

    /// <summary>the longest single walk; longer routes are walked part of the way, the decision re-made on arrival.</summary>
    public const int LongestWalk = 10;

    /// <summary>close enough to a teleporter to hold.</summary>
    public const int TalkRange = 3;

    /// <summary>how long to wait for the teleporter to move the character once the map was asked (3 seconds).</summary>
    public const long TeleporterAnswerMs = 3000;

    /// <summary>the entity kind npcs are sent with.</summary>
    private const int NpcEntityKind = 2;

    /// <summary>
    /// Holds, per character, which teleporter is being talked to, when it was talked to and when the map was
    /// asked of it (-1 while not yet asked).
    /// </summary>
    private static readonly ConcurrentDictionary<int, (int Teleporter, long AtMs, long AskedMs)> Teleporting = new();

    /// <summary>
    /// The route from one map to another over the graph's portals and, when allowed, its teleporters. With a
    /// safe side given, a route that keeps to its good side is tried first; the plain route is the fallback.
    /// Null when no way is known yet or allowed.
    /// </summary>
    public static IReadOnlyList<RouteHop>? Way(PortalGraph graph, int from, int to, Func<int, bool>? avoid,
        bool teleporters, GridSide? side)
    {
        ArgumentNullException.ThrowIfNull(graph);
        // With a safe side, the route through its good side is tried first; when none exists (or
        // no side is given), the plain route is used, so a side never makes a known route
        // unreachable.
        return (side == null ? null : graph.Route(from, to, avoid, teleporters, side.Holds))
            ?? graph.Route(from, to, avoid, teleporters);
    }

    /// <summary>
    /// The decision at a teleporter map's hop: walk to the teleporter, talk to it, then ask it for the map
    /// and wait (within <see cref="TeleporterAnswerMs"/>) to be moved.
    /// </summary>
    public static EngineDecision Teleport(ActionContext context, Position self, NpcLink link,
        IReadOnlyList<NearbyNpc>? npcs, long nowMs)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(self);
        ArgumentNullException.ThrowIfNull(link);
        NearbyNpc? npc = npcs?.FirstOrDefault(npc => npc.Id == link.Npc);
        if (npc == null)
        {
            return EngineDecision.Wait(string.Create(CultureInfo.InvariantCulture,
                $"waiting to see the teleporter {link.Npc} of map {link.From}"));
        }
        // Chebyshev distance, so a diagonal step counts as one cell: self (10,10) and npc (12,13)
        // are 3 apart, still within TalkRange.
        int distance = Math.Max(Math.Abs(self.X - npc.X), Math.Abs(self.Y - npc.Y));
        if (distance > TalkRange)
        {
            return EngineDecision.Act(AgentActRequest.Walk(context, npc.X, npc.Y), "walk to the teleporter");
        }
        // Talk, ask, wait: an entry for another teleporter, or none, restarts at the talk below.
        if (Teleporting.TryGetValue(context.CharacterId, out var asked) && asked.Teleporter == link.Npc)
        {
            long wait = nowMs - asked.AtMs;
            // The window runs 2 × 3000 = 6000 ms from the talk. Past it, or with a clock that went
            // backwards (negative wait), the talk is made again.
            if (wait is >= 0 and < 2 * TeleporterAnswerMs)
            {
                if (asked.AskedMs < 0)
                {
                    // The ask time is stored before the request goes out, so the next call waits
                    // instead of asking again.
                    Teleporting[context.CharacterId] = asked with { AskedMs = nowMs };
                    return EngineDecision.Act(AgentActRequest.NpcRun(context, link.RunType, link.RunSubtype,
                        NpcEntityKind, npc.Id), "ask the teleporter for the map");
                }
                // Talked at 1000 and asked at 1500: waits until 4500, then falls through and talks
                // again.
                if (nowMs - asked.AskedMs < TeleporterAnswerMs)
                {
                    return EngineDecision.Wait("the map was asked: waiting to be moved");
                }
            }
        }
        // Only one teleporter per character is kept; this overwrites any earlier entry and clears
        // AskedMs, so the next call asks.
        Teleporting[context.CharacterId] = (link.Npc, nowMs, -1);
        return EngineDecision.Act(AgentActRequest.NpcRequest(context, npc.Id), "talk to the teleporter");
    }

    /// <summary>
    /// Whether the pet stays behind the character and should be walked closer to its goal: it is present,
    /// able to move, more than 3 cells away and the last walk was at least 1.5 seconds ago.
    /// </summary>
    public static bool PetFollows(PetContent pet, Position? petCell, Position goal, long sinceLastMs)
    {
        ArgumentNullException.ThrowIfNull(pet);
        ArgumentNullException.ThrowIfNull(goal);
        // Both distances are Chebyshev cells; a pet with zero speed is never walked.
        return pet.Present && !pet.CantMove && pet.Speed > 0
            && petCell is Position cell && Math.Max(Math.Abs(cell.X - goal.X), Math.Abs(cell.Y - goal.Y)) > 3
            && sinceLastMs >= 1500;
    }

    /// <summary>
    /// The next action to carry a key towards its wanted map: a walk at most <see cref="LongestWalk"/> long
    /// towards the next portal, taking it as soon as it is in range, or to a portal the graph offers to explore
    /// when the route has no further link; a teleporter hop is handed to <see cref="Teleport"/>. Stop at the
    /// wanted map, wait while the map has not announced its portals yet, and stop (telling the reason) when
    /// no known way remains.
    /// </summary>
    public static EngineDecision Decide(TravelSituation s)
    {
        ArgumentNullException.ThrowIfNull(s);
        if (s.Context.MapId == s.Target)
        {
            return EngineDecision.Stop("arrived");
        }
        IReadOnlyList<RouteHop>? way = Way(s.Graph, s.Context.MapId, s.Target, s.Avoid, s.Teleporters, s.Side);
        // An empty route (the character stands on the wanted map but the shell is still asking the server
        // which one it is) is an answer still to come, not a finished route: without this check an explore
        // below would walk the whole map before the stop was let.
        var hop = way is { Count: > 0 } && (way[0].Npc != null || s.Graph.Announced(s.Context.MapId))
            ? way[0] : null;
        // The teleporter's stored cell is used only while the npc is off screen and farther than
        // TalkRange; once it is seen, Teleport walks to where it actually stands.
        if (hop?.Npc is { } link && link.At is Position at && TeleporterOffScreen() && Math.Max(Math.Abs(s.Self.X - at.X), Math.Abs(s.Self.Y - at.Y)) > TalkRange)
        {
            // The teleporter is not on screen yet: walk towards where it stands.
            Position go = s.Grid is { } grid ? GridPath.NextWaypoint(grid, s.Self, at, LongestWalk) ?? at : at;
            return EngineDecision.Act(AgentActRequest.Walk(s.Context, go.X, go.Y), "walk to where the teleporter stands");
        }
        if (hop?.Npc is { } teleporter)
        {
            return Teleport(s.Context, s.Self, teleporter, s.Npcs, s.NowMs);
        }
        // Only an empty hop waits here; a known route hop is walked even before the map announces
        // its portals.
        if (hop == null && s.Graph.AwaitsPortals(s.Context.MapId, s.Context.CharacterId))
        {
            return EngineDecision.Wait("waiting for the map to announce its portals");
        }
        Portal? portal = hop ?? s.Graph.Explore(s.Context.MapId, s.Target, s.Context.CharacterId, s.Avoid);
        if (portal == null)
        {
            return EngineDecision.Stop(string.Create(CultureInfo.InvariantCulture,
                $"no known route from map {s.Context.MapId} to map {s.Target}: every portal within reach has been tried"));
        }
        // One cell off is enough to take the portal.
        if (Math.Max(Math.Abs(s.Self.X - portal.X), Math.Abs(s.Self.Y - portal.Y)) <= PortalRange)
        {
            // Only a portal picked by Explore is recorded as tried; route hops are not, so they
            // stay usable.
            if (hop == null)
            {
                s.Graph.PortalAsked(portal, s.Context.CharacterId);
            }
            return EngineDecision.Act(AgentActRequest.Portal(s.Context), "take the portal");
        }
        var target = new Position(portal.X, portal.Y);
        // When no waypoint is found along the grid, the walk heads straight at the portal.
        Position step = s.Grid is { } g ? GridPath.NextWaypoint(g, s.Self, target, LongestWalk) ?? target : target;
        return EngineDecision.Act(AgentActRequest.Walk(s.Context, step.X, step.Y), "walk to the portal");

        // A null npc list counts as the teleporter not being on screen.
        bool TeleporterOffScreen() => s.Npcs == null || !s.Npcs.Any(npc => npc.Id == link.Npc);
    }
}
