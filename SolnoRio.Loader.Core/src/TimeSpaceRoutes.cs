using System.Collections.Immutable;

namespace SolnoRio.Loader.Core;

/// <summary>What the time-space routes tell about the rooms: the lever NPCs they name, and where a side of a room leads.</summary>
public static class TimeSpaceRoutes
{
    private static ImmutableHashSet<int> _levers = [];

    /// <summary>The NPC numbers of the levers the routes named so far, for the rooms run without a route.</summary>
    public static IReadOnlySet<int> LeverKinds => _levers;

    /// <summary>Keeps the levers a route leg names.</summary>
    public static void Note(RouteLeg leg)
    {
        ArgumentNullException.ThrowIfNull(leg);
        foreach (var lever in new[] { leg.LeverBefore, leg.LeverAfter }.Where(lever => lever > 0))
        {
            ImmutableInterlocked.Update(ref _levers, levers => levers.Add(lever));
        }
    }

    /// <summary>
    /// The room on the other side of a room's side: 't' the one above (smaller Y), 'b' below,
    /// 'l' to the left (smaller X), 'r' to the right; any other side gives the room itself.
    /// </summary>
    public static (int X, int Y) Beyond((int X, int Y) room, char side) => side switch
    {
        't' => (room.X, room.Y - 1),
        'b' => (room.X, room.Y + 1),
        'l' => (room.X - 1, room.Y),
        'r' => (room.X + 1, room.Y),
        _ => room,
    };
}
