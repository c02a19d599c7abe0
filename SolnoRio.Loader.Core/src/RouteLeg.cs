namespace SolnoRio.Loader.Core;

/// <summary>
/// One room of a time-space route: the door to leave by ('t', 'b', 'l', 'r', or 'x' for the first
/// door in the state <see cref="OpenWhen"/>) and the state it must be in (0 any), a door to walk
/// to first, the levers (NPC numbers, 0 none) to pull before and after the fight, whether every
/// monster is fought, whether the route ends here, whether only the leader takes the door, the
/// monster fought first, whether only the leader pulls the levers and which of several levers.
/// </summary>
public sealed record RouteLeg(
    char Door,
    int OpenWhen = 0,
    char? WalkFirst = null,
    int LeverBefore = 0,
    int LeverAfter = 0,
    bool KillAll = false,
    bool Stay = false,
    bool LeaderOnly = false,
    int Target = 0,
    bool LeverLeaderOnly = false,
    int LeverIndex = 0);
