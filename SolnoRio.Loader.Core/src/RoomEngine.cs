using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolnoRio.Loader.Core;

/// <summary>
/// One room step in reading: either one action, a wait, or a reason the run cannot go on.
/// </summary>
public static class RoomEngine
{
    public const int CastRange = 4;
    public const int PortalRange = 1;
    public const int MaxFinishRequests = 3;
    public const int PressesBeforeGivingUp = 3;

    /// <summary>The reason a room run waits with when every door was pressed
    /// without letting the character through.</summary>
    public const string DoorsRefuse = "every door of the room was tried and none let the character through";
    public const int MaxLeverPulls = 3;

    /// <summary>How near a living monster keeps the character from picking up drops.</summary>
    public const int PickupSafeRange = 6;

    /// <summary>How often the same drop is asked for before it is left alone.</summary>
    public const int MaxPickupCost = 20;

    public const int PickupCost = 5;

    public const string WaitingForTheBar = "waiting for the bar to end";

    /// <summary>
    /// A room counts only with a positive map and a known RoomY.
    /// </summary>
    public static bool InRoom(RoomShown? room)
        => room is { Map: > 0, RoomY: not null };

    /// <summary>
    /// Rules are tried in order. First, a scored room claims and leaves. Then the target monster,
    /// then levers, then pressed-out doors, then the best open door, and finally a fight or a wait.
    /// </summary>
    public static EngineDecision Decide(
        RoomShown room,
        SceneContent scene,
        ActionContext context,
        Position self,
        int? castId,
        int claimsSent = 0,
        int leavesSent = 0,
        QuestTuning? tuning = null,
        char? cameFrom = null,
        Func<RoomPortal, int>? taken = null,
        Func<RoomShown, RoomPortal?>? explore = null,
        Func<int, (int Pulls, long AgeMs)>? lever = null,
        Func<RoomPortal, int>? pressedHere = null)
    {
        var maxFinish = tuning?.MaxFinishRequests ?? MaxFinishRequests;
        ArgumentNullException.ThrowIfNull(room);
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(context);
        if (room.Scored)
        {
            // Claims repeat while no reward is shown, up to maxFinish. After that it leaves. With
            // maxFinish 3, the fourth leave becomes a stop.
            if (room.Rewards.Count == 0 && claimsSent < maxFinish)
                return EngineDecision.Act(AgentActRequest.TimeSpaceClaim(context), "claim the reward");
            if (leavesSent >= maxFinish)
                return EngineDecision.Stop(
                    $"the instance was not left after {maxFinish.ToString(CultureInfo.InvariantCulture)} requests");
            return EngineDecision.Act(AgentActRequest.TimeSpaceLeave(context), "leave the instance");
        }

        // a monster at zero percent is a corpse the cast is already spent on and the
        // server never says dead: the loop would walk to it until silence, every time
        var alive = scene.Monsters.Where(monster => monster.HpPercent != 0);

        if (room.TargetVNum is int target)
        {
            var monster = Nearest(
                alive.Where(monster => monster.VNum == target),
                self);
            if (monster is not null)
                return Fight(monster, context, self, castId);

            // A TargetCount of 0 lets the run go past the missing target to levers and doors. Null
            // or positive waits for it.
            if (room.TargetCount is null or > 0)
                return EngineDecision.Wait(
                    FormattableString.Invariant(
                        $"no monster {target} in the room yet"));
        }

        if (lever is not null)
        {
            // The nearest lever with fewer than MaxLeverPulls pulls is chosen. Levers pulled that
            // often are ignored from then on.
            var pulled = scene.Npcs
                .Where(npc => TimeSpaceRoutes.LeverKinds.Contains(npc.VNum))
                .Select(npc => (Npc: npc, Bar: lever(npc.Id)))
                .Where(pull => pull.Bar.Pulls < MaxLeverPulls)
                .OrderBy(pull => Distance(self, pull.Npc.X, pull.Npc.Y))
                .FirstOrDefault();
            if (pulled.Npc is { } left)
            {
                if (pulled.Bar.Pulls > 0 && pulled.Bar.AgeMs < RouteEngine.LeverRetryMs)
                    return EngineDecision.Wait("the lever's bar runs: the one who pulled it stands still");
                // PortalRange also sets how near the character must be to work a lever.
                if (Distance(self, left.X, left.Y) <= PortalRange)
                    return EngineDecision.Act(AgentActRequest.NpcRequest(context, left.Id),
                        "pull the lever");
                return EngineDecision.Act(AgentActRequest.Walk(context, left.X, left.Y),
                    "walk to the lever");
            }
        }

        // every open door was pressed without getting through: fight what is left,
        // or wait with a reason of its own
        if (pressedHere is not null)
        {
            var live = room.Portals.Where(portal => !portal.Disabled).ToList();
            // Without the Count guard, All would be true for a room with no open door. That case
            // is left to the closed-exit branch.
            if (live.Count > 0 && live.All(door => pressedHere(door) >= PressesBeforeGivingUp))
            {
                var blocker = Nearest(alive, self);
                if (blocker is null)
                    return EngineDecision.Wait(DoorsRefuse);
                return Fight(blocker, context, self, castId);
            }
        }

        // the door the run came through is put last among the open ones
        var cameBy = cameFrom is char from ? RouteEngine.Door(room, from) : null;
        // a door learned for this room wins while it is open and not pressed out
        var learnedDoor = (explore?.Invoke(room)) is { Disabled: false } learned
            && (pressedHere?.Invoke(learned)) is not >= PressesBeforeGivingUp ? learned : null;
        // False sorts before true. Pressed-out doors go last, then the doors taken most often,
        // then the door the run came by. Distance and Index break the remaining ties, so the
        // choice is repeatable.
        var best = learnedDoor ?? room.Portals
            .Where(portal => !portal.Disabled)
            .OrderBy(portal => (pressedHere?.Invoke(portal)) is >= PressesBeforeGivingUp)
            .ThenBy(portal => (taken?.Invoke(portal)) ?? 0)
            .ThenBy(portal => portal == cameBy)
            .ThenBy(portal => Distance(self, portal.X, portal.Y))
            .ThenBy(portal => portal.Index)
            .FirstOrDefault();
        if (best is null)
        {
            // A fight here happens only in rooms without a target; with a target, the monster
            // logic above already ran.
            if (room.TargetVNum is null)
            {
                var monster = Nearest(alive, self);
                if (monster is not null)
                    return Fight(monster, context, self, castId);
            }

            return EngineDecision.Wait("the exit is closed");
        }

        // Distance is Chebyshev, so a diagonal step counts as 1: (5,5) to (3,4) is 2.
        if (Distance(self, best.X, best.Y) > PortalRange)
        {
            return EngineDecision.Act(AgentActRequest.Walk(context, best.X, best.Y),
                "walk to the exit");
        }

        return EngineDecision.Act(AgentActRequest.Portal(context), "take the exit");
    }

    /// <summary>True while a bar is set and still running.</summary>
    public static bool BarRuns(ProgressBar? bar)
        => bar is { } set && set.AgeMs < set.DurationMs;

    /// <summary>
    /// Picks up the nearest drop worth taking: one step toward it, or the pickup
    /// itself once it is close enough. Nothing while a living monster is near.
    /// </summary>
    public static (EngineDecision Decision, int DropId)? Pickup(
        SceneContent scene,
        ActionContext context,
        Position self,
        int selfId,
        Func<int, int>? spent = null,
        bool fightFirst = false,
        Func<int, bool>? questItem = null)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(context);
        // With fightFirst, any living non-helper monster blocks pickup, however far away.
        // Otherwise only one within PickupSafeRange does.
        if (scene.Monsters.Any(monster => monster.HpPercent != 0
            && !BotModes.IsHelper(monster.VNum)
            && (fightFirst || Distance(self, monster.X, monster.Y) <= PickupSafeRange)))
        {
            return null;
        }

        // Quest items are taken only when questItem confirms them. Other items must be unowned
        // (OwnerId ≤ 0) or the character's own, not banned, and asked for fewer than MaxPickupCost
        // times.
        var drop = scene.Items
            .Where(known => (known.Quest
                    ? questItem?.Invoke(known.VNum) == true
                    : known.OwnerId <= 0 || known.OwnerId == selfId)
                && !InstantCombatDrops.Banned(known.VNum)
                && (spent?.Invoke(known.DropId) ?? 0) < MaxPickupCost)
            .OrderBy(known => Distance(self, known.X, known.Y))
            .ThenBy(known => known.DropId)
            .FirstOrDefault();
        if (drop is null)
            return null;

        // Pickup reaches 2 cells, wider than PortalRange.
        var decision = Distance(self, drop.X, drop.Y) <= RangeForPickup
            ? EngineDecision.Act(AgentActRequest.Pickup(context, drop.DropId),
                "pick up the room's drop")
            : EngineDecision.Act(AgentActRequest.Walk(context, drop.X, drop.Y),
                "walk to the room's drop");
        return (decision, drop.DropId);
    }

    private const int RangeForPickup = 2;

    /// <summary>Whether a character in this room has to fight before it moves on:
    /// the target monster is alive in the room, or an exit is closed.</summary>
    public static bool FightFirst(RoomShown room, SceneContent scene)
    {
        ArgumentNullException.ThrowIfNull(room);
        ArgumentNullException.ThrowIfNull(scene);
        // A closed exit alone also forces a fight first.
        if (room.TargetVNum is int target
            && scene.Monsters.Any(monster => monster.VNum == target && monster.HpPercent != 0))
        {
            return true;
        }

        return room.Portals.Any(portal => portal.Disabled);
    }

    /// <summary>Which side the character came in from, read from its one-cell step
    /// between the position before and the position now.</summary>
    public static char? SideOf((int? X, int? Y) now, (int? X, int? Y) before)
        => now.X is { } x && now.Y is { } y && before.X is { } ox && before.Y is { } oy
            ? (ox - x, oy - y) switch
            {
                (1, 0) => 'r',
                (-1, 0) => 'l',
                (0, 1) => 'b',
                (0, -1) => 't',
                _ => null,
            }
            : null;

    private static EngineDecision Fight(
        NearbyMonster monster,
        ActionContext context,
        Position self,
        int? castId)
    {
        // Without a cast id the run stops rather than walking to a monster it cannot hit.
        if (castId is not int cast)
            return EngineDecision.Stop("choose the skill to fight with (a cast number)");

        if (Distance(self, monster.X, monster.Y) <= CastRange)
        {
            return EngineDecision.Act(
                AgentActRequest.CastOnMonster(context, cast, monster.Id),
                "cast on the monster");
        }

        return EngineDecision.Act(
            AgentActRequest.Walk(context, monster.X, monster.Y),
            "walk to the monster");
    }

    private static NearbyMonster? Nearest(
        IEnumerable<NearbyMonster> monsters,
        Position self)
    {
        // Id breaks distance ties, so the same monster is chosen on every beat.
        return monsters
            .OrderBy(monster => Distance(self, monster.X, monster.Y))
            .ThenBy(monster => monster.Id)
            .FirstOrDefault();
    }

    private static int Distance(Position self, int x, int y)
        => Math.Max(Math.Abs(self.X - x), Math.Abs(self.Y - y));
}
