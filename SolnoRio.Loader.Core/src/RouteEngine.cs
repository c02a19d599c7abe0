using System;
using System.Collections.Generic;
using System.Linq;

namespace SolnoRio.Loader.Core;

/// <summary>Takes the group through a time space room by room, following the route's leg for the current room.</summary>
/// <remarks>
///     In the first room a member waits for the leader to take the first door, and the leader waits until the
///     rest of the group can be seen inside, each for a limited time. Monsters are fought where the route asks for
///     it or while the door is still closed, levers are pulled by the member in line for them, and the last door
///     can be left to the leader alone.
/// </remarks>
public static class RouteEngine
{
    /// <summary>How close the member must get to the door the route visits first before it counts as reached.</summary>
    public const int WalkFirstRange = 3;

    /// <summary>How long a member waits in the first room for the leader to take the first door.</summary>
    public const long LeaderStartLimitMs = 50000;

    /// <summary>How long the leader waits in the first room for the rest of the group to be seen inside.</summary>
    public const long GroupInsideLimitMs = 45000;

    /// <summary>How long a member waits for the leader in the first room even while the leader is not seen there.</summary>
    public const long LeaderListedMs = 2000;

    public const long LeverRetryMs = 7500;

    /// <summary>The reason reported while a member waits for the leader to take the first door.</summary>
    public const string WaitingForLeaderToStart = "the leader starts the time-space by taking the first door";

    /// <summary>The reason reported while the leader waits for the group inside before the first door.</summary>
    public const string WaitingForGroupInside = "the first in waits for the group inside before the first door";

    /// <summary>The reason reported while a member leaves the last door to the leader.</summary>
    public const string WaitingForLastDoor = "the leader takes the last door";

    /// <summary>The reason reported once the route ends in the current room.</summary>
    public const string RouteEnds = "the route ends in this room";

    /// <summary>The reason reported while the door is still closed and nothing is left to fight.</summary>
    public const string DoorClosed = "the door is closed and no monster is in the room yet";
    /// <summary>
    /// The reason reported while the puller waits for a lever not due yet and nothing is alive.
    /// </summary>
    public const string LeverNotAnswered = "the lever has not answered yet";
    /// <summary>
    /// The reason reported while the puller waits for a lever not due yet and monsters are still
    /// alive.
    /// </summary>
    public const string LeverBarRuns = "the lever's bar runs: the one who pulled it stands still";
    /// <summary>
    /// The reason reported while another member pulls the lever and nothing is left to fight.
    /// </summary>
    public const string LeverByAnother = "another member of the group pulls the lever";

    public const int LastDoorOpen = 4;

    /// <summary>Is the member in line to pull the lever – none of the members ahead of <paramref name="self" /> in the order is seen in the room.</summary>
    public static bool Pulls(IReadOnlyList<GroupMember> order, SceneContent scene, int self)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(scene);

        // The order is walked from its front; the first member seen here before reaching self
        // means someone ahead will pull.
        foreach (var member in order)
        {
            if (member.Id == self)
            {
                return true;
            }

            if (scene.Players.Any(player => player.Id == member.Id))
            {
                return false;
            }
        }

        // A self that is not in the order also counts as in line.
        return true;
    }

    /// <summary>
    ///     Should a member other than the leader wait in the group's first room for the leader – for less than
    ///     <see cref="LeaderStartLimitMs" />, and after <see cref="LeaderListedMs" /> only while the leader is seen in the room.
    /// </summary>
    public static bool HoldsForLeader(bool firstRoom, bool leader, IReadOnlyList<GroupMember> order, SceneContent scene, long inFirstRoomMs)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(scene);

        // order[0] is taken as the leader. Example: at 1500 ms the member waits whether the leader
        // is seen or not, at 3000 ms only while the leader is seen, and from 50000 ms never. A
        // group of one never waits.
        return firstRoom
            && !leader
            && order.Count > 1
            && inFirstRoomMs < LeaderStartLimitMs
            && (inFirstRoomMs < LeaderListedMs || scene.Players.Any(player => player.Id == order[0].Id));
    }

    /// <summary>
    ///     Should the leader wait in the group's first room because another member of the group is not seen there yet –
    ///     for less than <see cref="GroupInsideLimitMs" />.
    /// </summary>
    public static bool HoldsForGroup(bool firstRoom, bool leader, IReadOnlyList<GroupMember> order, SceneContent scene, int self, long inFirstRoomMs)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(scene);

        // Any member other than self who is not seen keeps the leader waiting, until 45000 ms.
        return firstRoom
            && leader
            && order.Count > 1
            && inFirstRoomMs < GroupInsideLimitMs
            && order.Any(member => member.Id != self && scene.Players.All(player => player.Id != member.Id));
    }

    /// <summary>What the member does in the current room, following the route.</summary>
    public static EngineDecision Decide(RouteLeg leg, RoomShown room, SceneContent scene, ActionContext context, Position self, int? castId, bool leader, bool walkedFirst, bool leverDue, bool puller = true)
    {
        ArgumentNullException.ThrowIfNull(leg);
        ArgumentNullException.ThrowIfNull(room);
        ArgumentNullException.ThrowIfNull(scene);

        // Only an 'x' leg looks up its door by the OpenWhen state; a side letter takes the extreme
        // portal on that side whatever its state.
        var entrance = Door(room, leg.Door, leg.OpenWhen);
        // An 'x' leg goes on even with no portal in that state yet, so the closed-door check
        // further down decides to fight or wait.
        if (entrance is null && leg.Door != 'x')
        {
            return EngineDecision.Wait("the room lists no door yet");
        }

        // The first door is visited only until walkedFirst is set, and skipped when the room does
        // not list it; within 3 tiles counts as reached.
        if (leg.WalkFirst is { } first && !walkedFirst && Door(room, first) is { } other && Distance(self, other.X, other.Y) > WalkFirstRange)
        {
            return EngineDecision.Act(AgentActRequest.Walk(context, other.X, other.Y), "walk to the door the route visits first");
        }

        // Monsters at 0 percent HP still listed in the scene are ignored.
        var alive = scene.Monsters.Where(monster => monster.HpPercent != 0).ToList();
        // The order of steps is the route's order: the lever before the fight, the kill-all fight,
        // then the lever after; a null from Lever falls through to the next step.
        if (leg.LeverBefore > 0)
        {
            var decision = Lever(leg, leg.LeverBefore, scene, alive, context, self, castId, leader, leverDue, puller);
            if (decision is not null)
            {
                return decision;
            }
        }

        if (leg.KillAll && alive.Count > 0)
        {
            return Fight(leg, alive, context, self, castId);
        }

        if (leg.LeverAfter > 0)
        {
            var decision = Lever(leg, leg.LeverAfter, scene, alive, context, self, castId, leader, leverDue, puller);
            if (decision is not null)
            {
                return decision;
            }
        }

        // A door still closed: fight what is left in the room, otherwise wait for it to open.
        if (entrance is null || (leg.OpenWhen > 0 && entrance.Type != leg.OpenWhen))
        {
            return alive.Count > 0 ? Fight(leg, alive, context, self, castId) : EngineDecision.Wait(DoorClosed);
        }

        // Checked before LeaderOnly, so on a staying leg the leader waits as well.
        if (leg.Stay)
        {
            return EngineDecision.Wait(RouteEnds);
        }

        // The last door is left to the leader alone.
        if (leg.LeaderOnly && !leader)
        {
            return EngineDecision.Wait(WaitingForLastDoor);
        }

        // Within one tile the portal is taken from where the member stands.
        if (Distance(self, entrance.X, entrance.Y) > RoomEngine.PortalRange)
        {
            return EngineDecision.Act(AgentActRequest.Walk(context, entrance.X, entrance.Y), "walk to the door of the route");
        }

        return EngineDecision.Act(AgentActRequest.Portal(context), "take the door of the route");
    }

    /// <summary>The room's portal on the given side – top, bottom, left or right – or for 'x' the first one of the given type; <c>null</c> when there is none.</summary>
    public static RoomPortal? Door(RoomShown room, char side, int state = 0)
    {
        ArgumentNullException.ThrowIfNull(room);
        return side switch
        {
            'x' => room.Portals.FirstOrDefault(portal => portal.Type == state),
            't' => room.Portals.MinBy(portal => portal.Y),
            'b' => room.Portals.MaxBy(portal => portal.Y),
            'l' => room.Portals.MinBy(portal => portal.X),
            'r' => room.Portals.MaxBy(portal => portal.X),
            _ => null
        };
    }

    /// <summary>Fights the nearest monster of the leg's target, otherwise the nearest monster left alive.</summary>
    private static EngineDecision Fight(RouteLeg leg, List<NearbyMonster> alive, ActionContext context, Position self, int? castId)
    {
        // The leg's target is preferred; otherwise the nearest monster, with ties broken by the
        // lower Id so every member picks the same one. Callers only pass a non-empty list, since
        // First would throw on an empty one.
        var target = alive.Where(monster => monster.VNum == leg.Target)
                          .MinBy(monster => Distance(self, monster.X, monster.Y))
                     ?? alive.OrderBy(monster => Distance(self, monster.X, monster.Y)).ThenBy(monster => monster.Id).First();
        if (castId is not { } cast)
        {
            // Without a skill to cast the member stops until one is chosen.
            return EngineDecision.Stop("choose the skill to fight with (a cast number)");
        }

        // Casting starts within 4 tiles; farther away the member walks up first.
        return Distance(self, target.X, target.Y) <= RoomEngine.CastRange
            ? EngineDecision.Act(AgentActRequest.CastOnMonster(context, cast, target.Id), "cast on the monster")
            : EngineDecision.Act(AgentActRequest.Walk(context, target.X, target.Y), "walk to the monster");
    }

    /// <summary>What the member does about the leg's lever: the puller walks to it and pulls it once it is due, everyone else fights or waits. <c>null</c> when this member has nothing to do about it.</summary>
    private static EngineDecision? Lever(RouteLeg leg, int vnum, SceneContent scene, List<NearbyMonster> alive, ActionContext context, Position self, int? castId, bool leader, bool due, bool puller)
    {
        // A leader-only lever is skipped by the others, who go on to the fight or the door.
        if (leg.LeverLeaderOnly && !leader)
        {
            return null;
        }

        // Levers of this vnum are ranked by Id, and LeverIndex picks one of them; an index past
        // the last one counts as no lever.
        var npc = scene.Npcs.Where(npc => npc.VNum == vnum).OrderBy(npc => npc.Id).Skip(leg.LeverIndex).FirstOrDefault();
        if (npc is null)
        {
            return null;
        }

        // Another member pulls the lever: help fight, otherwise wait.
        if (!puller)
        {
            return alive.Count > 0 ? Fight(leg, alive, context, self, castId) : EngineDecision.Wait(LeverByAnother);
        }

        if (!due)
        {
            // A puller whose lever is not due waits without fighting, even while monsters are
            // alive.
            return EngineDecision.Wait(alive.Count > 0 ? LeverBarRuns : LeverNotAnswered);
        }

        return Distance(self, npc.X, npc.Y) <= RoomEngine.PortalRange
            ? EngineDecision.Act(AgentActRequest.NpcRequest(context, npc.Id), "pull the lever")
            : EngineDecision.Act(AgentActRequest.Walk(context, npc.X, npc.Y), "walk to the lever");
    }

    /// <summary>
    /// Chebyshev distance, with diagonal steps counted as one: from (0,0) to (3,1) is 3.
    /// </summary>
    private static int Distance(Position self, int x, int y) => Math.Max(Math.Abs(self.X - x), Math.Abs(self.Y - y));
}
