namespace SolnoRio.Loader.Core;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>
///     One server-shown room, reassembled across the packets that describe it: objective and target,
///     rewards, portals, stones, NPC talk, mission counters and minimap marks.
/// </summary>
public sealed record RoomShown(
    int Map,
    int? RoomX,
    int? RoomY,
    int? Template,
    string? Objective,
    int? TargetVNum,
    int? TargetCount,
    bool Scored,
    IReadOnlyList<RoomReward> Rewards,
    IReadOnlyList<RoomPortal> Portals,
    IReadOnlyList<RoomStone>? Stones = null,
    RoomNpcTalk? NpcTalk = null,
    int? StoneSeeds = null)
{
    /// <summary>
    ///     The room's mission counters, or <c>null</c> when the room comes with none.
    /// </summary>
    public RoomMission? Mission { get; init; }
    /// <summary>
    ///     Minimap marks of this room (see <see cref="MinimapMark" />). Empty when none were sent.
    /// </summary>
    public IReadOnlyList<MinimapMark> Minimap { get; init; } = Array.Empty<MinimapMark>();
}

/// <summary>
///     A room's mission: its kill/exit flags, the counters for each task kind, whether an NPC must be
///     protected and how many lives remain.
/// </summary>
public sealed record RoomMission(
    bool KillAll,
    bool GoToExit,
    MissionCounter? Kill,
    MissionCounter? Collect,
    MissionCounter? Talks,
    MissionCounter? Interact,
    bool ProtectNpc,
    int? Lives);

/// <summary>One counter of a room's mission: the target's vnum, how many are done and how many are required.</summary>
public sealed record MissionCounter(int VNum, int Done, int Total)
{
    /// <summary>
    /// Uses &gt;= rather than equality, so a count that overshoots still counts as met: Done 5 of
    /// Total 3 gives true, Done 2 of 3 gives false. A Total of zero or below is met from the start,
    /// even with nothing done, and a negative Done never lowers a counter below that.
    /// </summary>
    public bool Met => Done >= Total;
}
