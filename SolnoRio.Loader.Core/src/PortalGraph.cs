using System.Text.Json;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The map-to-map graph of portals and teleporters, learned as the characters travel and kept in a
/// file (<see cref="Load"/>, <see cref="Save"/>). A portal whose destination is not known yet is
/// offered to explore, once to each character.
/// </summary>
public sealed class PortalGraph
{
    private static readonly JsonSerializerOptions FileOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly Lock _gate = new();
    private readonly List<RouteHop> _hops = [];
    private readonly HashSet<(int Character, int Map, int X, int Y)> _asked = [];

    /// <summary>The graph kept in the file, or an empty one when there is no file yet.</summary>
    public static PortalGraph Load(string path)
    {
        var graph = new PortalGraph();
        if (File.Exists(path))
        {
            foreach (var hop in JsonSerializer.Deserialize<List<RouteHop>>(File.ReadAllText(path), FileOptions) ?? [])
            {
                graph.Add(hop);
            }
        }
        return graph;
    }

    /// <summary>Writes the graph to the file.</summary>
    public void Save(string path)
    {
        List<RouteHop> hops;
        using (_gate.EnterScope())
        {
            hops = [.. _hops];
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(hops, FileOptions));
    }

    /// <summary>
    /// Adds a portal or a teleporter. A portal already known on the same cell takes the new
    /// destination when it has one. True when the graph changed.
    /// </summary>
    public bool Add(RouteHop hop)
    {
        ArgumentNullException.ThrowIfNull(hop);
        using (_gate.EnterScope())
        {
            var known = _hops.FindIndex(other => other.Map == hop.Map && other.X == hop.X && other.Y == hop.Y && other.Npc == hop.Npc);
            if (known < 0)
            {
                _hops.Add(hop);
                return true;
            }
            if (hop.To == 0 || _hops[known].To == hop.To)
            {
                return false;
            }
            _hops[known] = hop;
            return true;
        }
    }

    /// <summary>The portals a map shows, with their destinations. True when the graph changed.</summary>
    public bool Seen(int map, IEnumerable<NearbyPortal> portals)
        => portals.Aggregate(false, (added, portal) => Add(new RouteHop(map, portal.X, portal.Y, portal.To)) | added);

    /// <summary>
    /// A crossing: the character stood at <paramref name="at"/> on <paramref name="from"/>, took
    /// the portal there and came out on <paramref name="to"/>. The nearest known portal within
    /// reach of the cell learns the destination; without one, the cell becomes a portal.
    /// </summary>
    public bool Learn(int from, Position at, int to)
    {
        ArgumentNullException.ThrowIfNull(at);
        RouteHop? near;
        using (_gate.EnterScope())
        {
            near = _hops
                .Where(hop => hop.Map == from && hop.Npc is null && Distance(hop, at) <= TravelEngine.PortalRange)
                .OrderBy(hop => Distance(hop, at))
                .FirstOrDefault();
        }
        return Add(near is null ? new RouteHop(from, at.X, at.Y, to) : near with { To = to });
    }

    /// <summary>
    /// The fewest hops from one map to another over known destinations, never entering a map
    /// <paramref name="avoid"/> holds; teleporters only when allowed, portals only where
    /// <paramref name="side"/> holds them. Empty on the wanted map, null when no way is known.
    /// </summary>
    public IReadOnlyList<RouteHop>? Route(int from, int to, Func<int, bool>? avoid, bool teleporters = true, Func<Portal, bool>? side = null)
    {
        if (from == to)
        {
            return [];
        }
        using (_gate.EnterScope())
        {
            var came = new Dictionary<int, RouteHop>();
            var queue = new Queue<int>();
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                var map = queue.Dequeue();
                // Portals before teleporters, then by cell, so the same route comes back every time.
                foreach (var hop in _hops
                    .Where(hop => hop.Map == map && hop.To != 0 && (hop.Npc is null ? side?.Invoke(hop) != false : teleporters))
                    .OrderBy(hop => hop.Npc is not null).ThenBy(hop => hop.X).ThenBy(hop => hop.Y))
                {
                    if (hop.To == from || came.ContainsKey(hop.To) || avoid?.Invoke(hop.To) == true)
                    {
                        continue;
                    }
                    came[hop.To] = hop;
                    if (hop.To == to)
                    {
                        var route = new List<RouteHop> { hop };
                        while (route[^1].Map != from)
                        {
                            route.Add(came[route[^1].Map]);
                        }
                        route.Reverse();
                        return route;
                    }
                    queue.Enqueue(hop.To);
                }
            }
        }
        return null;
    }

    /// <summary>Whether the portals of the map are known.</summary>
    public bool Announced(int map)
    {
        using (_gate.EnterScope())
        {
            return _hops.Any(hop => hop.Map == map && hop.Npc is null);
        }
    }

    /// <summary>Whether the character has to wait for the map's portals: none is known yet.</summary>
    public bool AwaitsPortals(int map, int characterId) => !Announced(map);

    /// <summary>
    /// A portal of the map for the character to try: first one whose destination is not known,
    /// then one leading on to a map not avoided; each once per character. Null when none is left.
    /// A portal straight to <paramref name="target"/> is a route already, not an exploration.
    /// </summary>
    public Portal? Explore(int map, int target, int characterId, Func<int, bool>? avoid)
    {
        using (_gate.EnterScope())
        {
            return _hops
                .Where(hop => hop.Map == map && hop.Npc is null && hop.To != target && !_asked.Contains((characterId, map, hop.X, hop.Y)))
                .Where(hop => hop.To == 0 || avoid?.Invoke(hop.To) != true)
                .OrderBy(hop => hop.To != 0).ThenBy(hop => hop.X).ThenBy(hop => hop.Y)
                .FirstOrDefault();
        }
    }

    /// <summary>The character took the portal to explore it: it is not offered to it again.</summary>
    public void PortalAsked(Portal portal, int characterId)
    {
        ArgumentNullException.ThrowIfNull(portal);
        using (_gate.EnterScope())
        {
            _asked.Add((characterId, portal.Map, portal.X, portal.Y));
        }
    }

    private static int Distance(Portal portal, Position at) => Math.Max(Math.Abs(portal.X - at.X), Math.Abs(portal.Y - at.Y));
}
