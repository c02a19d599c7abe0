namespace SolnoRio.Loader.Core;

using System.Collections.Concurrent;
using System.Threading;

/// <summary>What a group has seen of an instance's rooms: each room's open doors, the doors crossed and where they led, and the room holding the exit.</summary>
public sealed class RoomExplorer
{
    public static bool IsExit(RoomPortal portal) => portal is { Type: 4 or 5 };

    public static bool IsOpenExit(RoomPortal portal) => portal is { Type: 4, Disabled: false };

    /// <summary>An explorer left unused longer than this is replaced by a new one.</summary>
    public const long KeptMs = 30 * 60 * 1000;
    /// <summary>When entering, an explorer left unused longer than this is replaced by a new one.</summary>
    public const long FreshEntryMs = 20 * 1000;
    /// <summary>How many tries a door or the exit gets before it no longer counts as open.</summary>
    public const int TriesWithoutRoom = 2;

    private static readonly ConcurrentDictionary<(int Instance, long Group), RoomExplorer> Explorers =
        new ConcurrentDictionary<(int Instance, long Group), RoomExplorer>();

    /// <summary>The explorer of an instance for a group; a new one when the kept one was last used longer ago than <see cref="KeptMs"/>, or <see cref="FreshEntryMs"/> when <paramref name="entering"/>.</summary>
    public static RoomExplorer For(int instance, long group, long nowMs, bool entering = false)
    {
        // When entering, 20,000 ms without use is enough to start fresh. Otherwise the limit is
        // 1,800,000 ms (30 minutes).
        var unusedMs = entering ? FreshEntryMs : KeptMs;
        // The update factory may run more than once under contention. A stale explorer is replaced
        // whole, so everything learned about the rooms is dropped.
        var kept = Explorers.AddOrUpdate(
            (instance, group),
            _ => new RoomExplorer { _usedAt = nowMs },
            (_, kept) => nowMs - kept._usedAt <= unusedMs ? kept : new RoomExplorer { _usedAt = nowMs });
        kept._usedAt = nowMs;
        return kept;
    }

    /// <summary>The room holding the instance's exit and the exit's position, once seen.</summary>
    public ((int X, int Y) Room, (int X, int Y) At)? Exit
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _exit;
            }
        }
    }

    public bool ExitRefused
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _refused;
            }
        }
    }

    /// <summary>The portals shown in <paramref name="room"/>: keeps the exit when there is one, and the room's open doors.</summary>
    public void Seen((int X, int Y) room, IEnumerable<RoomPortal> portals)
    {
        ArgumentNullException.ThrowIfNull(portals);
        var doors = portals.ToList();
        using (_gate.EnterScope())
        {
            var exit = doors.FirstOrDefault(IsExit);
            if (exit != null)
            {
                _exit = (room, (exit.X, exit.Y));
                _exitOpen = IsOpenExit(exit);
                // A disabled exit sets the refusal. It stays set until a call to Next follows
                // Progressed.
                _refused |= !_exitOpen;
            }
            var open = doors.Where(door => !door.Disabled && !IsExit(door));
            _visited.Add(room);
            // Every visited room gets an entry, even one with no open doors.
            var doorsOf = _doors.TryGetValue(room, out var seen) ? seen : _doors[room] = [];
            foreach (var door in open)
            {
                // Duplicates are skipped and the order of first sighting is kept.
                if (!doorsOf.Contains((door.X, door.Y))) doorsOf.Add((door.X, door.Y));
            }
        }
    }

    /// <summary>A member tried the exit; after <see cref="TriesWithoutRoom"/> tries by one member the exit counts as refused.</summary>
    public void ExitTried(long member)
    {
        using (_gate.EnterScope())
        {
            // Tries are counted per member. One member trying twice (2 >= 2) refuses the exit for
            // everyone.
            var tries = _exitTries[member] = _exitTries.GetValueOrDefault(member) + 1;
            _refused |= tries >= TriesWithoutRoom;
        }
    }

    /// <summary>The run made progress: the next call to <see cref="Next"/> clears the refusal and the exit tries.</summary>
    public void Progressed()
    {
        using (_gate.EnterScope())
        {
            _progress = true;
        }
    }

    /// <summary>Crossed the door at <paramref name="door"/> in <paramref name="from"/>, into <paramref name="to"/>.</summary>
    public void Crossed((int X, int Y) from, (int X, int Y) door, (int X, int Y) to)
    {
        using (_gate.EnterScope())
        {
            _links[(from, door)] = to;
            _visited.Add(to);
        }
    }

    /// <summary>The next door to take in <paramref name="room"/> at <paramref name="here"/>: the open exit or the way toward it unless refused, else an untried door (doors toward rooms already seen last), else the way toward a room with an untried door, else once the way back toward the exit; nothing when none is left.</summary>
    public RoomPortal? Next(RoomShown room, (int X, int Y) here, Func<(int X, int Y), (int X, int Y), int>? tries = null)
    {
        ArgumentNullException.ThrowIfNull(room);
        var doors = room.Portals.Where(portal => !portal.Disabled && !IsExit(portal)).ToList();
        // A door stays open until it is crossed or has had two tries. Without a tries callback,
        // every door counts as untried.
        bool Open((int X, int Y) at, (int X, int Y) door) =>
            !_links.ContainsKey((at, door)) && (tries?.Invoke(at, door) ?? 0) < TriesWithoutRoom;
        bool OpenFrom(RoomPortal door) => Open(here, (door.X, door.Y));
        using (_gate.EnterScope())
        {
            if (_exit is var (exitRoom, exitAt))
            {
                // Progress is only consumed once an exit is known. Until then the flag stays set.
                if (_progress)
                {
                    _progress = false;
                    _refused = false;
                    _returnedUnchanged = false;
                    _exitTries.Clear();
                }
                if (exitRoom == here)
                {
                    if (!_refused)
                    {
                        var exit = room.Portals.FirstOrDefault(IsExit);
                        if (exit != null && IsOpenExit(exit))
                        {
                            return exit;
                        }
                        // The exit here is missing or disabled, so Next falls through to the
                        // ordinary doors.
                        _refused = true;
                    }
                }
                else if (!_refused && Toward(exitRoom, here, doors) is { } onward)
                {
                    return onward;
                }
            }
            var direct = doors.Where(OpenFrom).ToList();
            if (direct.Count > 0)
            {
                // Doors whose every side leads to a visited room go last. Index, then X and Y,
                // break ties so the pick is repeatable.
                return direct.OrderBy(door => TowardSeen(room, door, here) ? 1 : 0).ThenBy(door => door.Index).ThenBy(door => door.X).ThenBy(door => door.Y).First();
            }
            // Routes to the nearest known room that still has an open door.
            if (Nearest(here, doors, at => _doors.GetValueOrDefault(at)?.Any(door => Open(at, door)) == true) is { } beyond) return beyond;
            if (_exit is var (exitRoomAgain, exitAtAgain) && !(exitRoomAgain == here))
            {
                // The way back toward the exit is taken only once per stretch without progress.
                // Clearing the refusal lets the exit be tried again on arrival.
                if (!_returnedUnchanged && Toward(exitRoomAgain, here, doors) is { } turn)
                {
                    _refused = false;
                    _returnedUnchanged = true;
                    _exitTries.Clear();
                    return turn;
                }
            }
            return null;
        }
    }

    // The door leading toward one room, shortest route through the doors already crossed.
    private RoomPortal? Toward((int X, int Y) room, (int X, int Y) here, List<RoomPortal> open) =>
        Nearest(here, open, at => at == room);

    // The door leading, through the doors already crossed, toward the nearest room that fits.
    private RoomPortal? Nearest((int X, int Y) here, List<RoomPortal> open, Func<(int X, int Y), bool> wanted)
    {
        var pending = new Dictionary<(int X, int Y), RoomPortal>();
        var queue = new Queue<(int X, int Y)>();
        var seen = new HashSet<(int X, int Y)> { here };
        // Ordering by Index makes the lower-index door win between equally near rooms.
        foreach (var door in open.OrderBy(door => door.Index))
        {
            // Only crossed doors are followed, so rooms reached through untried doors are never
            // counted as reachable.
            if (_links.TryGetValue((here, (door.X, door.Y)), out var to) && seen.Add(to))
            {
                // Each reached room remembers the first door taken from here, not the last hop.
                pending[to] = door;
                queue.Enqueue(to);
            }
        }
        while (queue.Count > 0)
        {
            var at = queue.Dequeue();
            // Here itself is never tested, because it is already marked seen.
            if (wanted(at)) return pending[at];
            foreach (var door in _doors.GetValueOrDefault(at) ?? [])
            {
                if (_links.TryGetValue((at, door), out var onto) && seen.Add(onto))
                {
                    pending[onto] = pending[at];
                    queue.Enqueue(onto);
                }
            }
        }
        return null;
    }

    // Whether every side this door sits on leads to a room already visited.
    private bool TowardSeen(RoomShown room, RoomPortal door, (int X, int Y) here) =>
        "tblr".Where(side =>
        {
            var beyond = RouteEngine.Door(room, side, 0);
            return beyond != null && beyond.X == door.X && beyond.Y == door.Y;
        }) is var sides && sides.Any() && sides.All(side => _visited.Contains(TimeSpaceRoutes.Beyond(here, side)));

    private long _usedAt;
    private ((int X, int Y) Room, (int X, int Y) At)? _exit;
    private bool _exitOpen;
    private bool _refused;
    private bool _progress;
    private bool _returnedUnchanged;
    private readonly Lock _gate = new Lock();
    private readonly HashSet<(int X, int Y)> _visited = [];
    private readonly Dictionary<(int X, int Y), List<(int X, int Y)>> _doors = [];
    private readonly Dictionary<((int X, int Y) Room, (int X, int Y) Door), (int X, int Y)> _links = [];
    private readonly Dictionary<long, int> _exitTries = [];
}
