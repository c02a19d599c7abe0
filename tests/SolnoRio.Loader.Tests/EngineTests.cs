using SolnoRio.Loader.Core;
using Xunit;

namespace SolnoRio.Loader.Tests;

/// <summary>The decisions of the engines over rooms, timetables and groups the tests build.</summary>
public class EngineTests
{
    static readonly ActionContext Ctx = new(7, 5, 1);

    static RoomShown Room(int x, int y, IReadOnlyList<RoomPortal> portals, int? target = null, bool scored = false) =>
        new(5, x, y, null, null, target, target is null ? null : 1, scored, [], portals);

    static SceneContent Scene(IReadOnlyList<NearbyMonster>? monsters = null, IReadOnlyList<NearbyNpc>? npcs = null,
        IReadOnlyList<NearbyPlayer>? players = null, IReadOnlyList<NearbyItem>? items = null) =>
        new(monsters ?? [], npcs ?? [], players ?? [], items ?? []);

    static string Said(EngineDecision decision) => decision.Request is { } request
        ? request.Action + string.Concat(request.Fields.OrderBy(field => field.Key).Select(field => $" {field.Key}={field.Value}"))
        : $"{decision.Kind}: {decision.Reason}";

    [Fact]
    public void TimetableGivesTheNextStartAndRemindersChimeAcrossMidnight()
    {
        // Monday 19:30: the rainbow battle of 19:00 is past, Tuesday's is next; Land of Death on a Saturday has its 14:00 slot.
        Assert.Equal(new DateTime(2025, 3, 4, 19, 0, 0), EventSchedule.Next("rainbow_battle", new DateTime(2025, 3, 3, 19, 30, 0))!.Value.Start);
        Assert.Equal(new DateTime(2025, 3, 8, 14, 0, 0), EventSchedule.Next("land_of_death", new DateTime(2025, 3, 8, 10, 0, 0))!.Value.Start);
        Assert.Null(EventSchedule.Next("no_such_game", DateTime.Now));

        var entries = EventReminders.Parse("20:00 rainbow, 21:30 mini raid;\n0:10 night");
        Assert.Equal([new(new TimeOnly(20, 0), "rainbow"), new(new TimeOnly(21, 30), "mini raid"), new(new TimeOnly(0, 10), "night")], entries);
        Assert.Equal(["night starts in 15 minutes (00:10)"], EventReminders.Due(entries, 15, new DateTime(2025, 3, 3, 23, 52, 0), new DateTime(2025, 3, 3, 23, 56, 0)));
        Assert.Equal(["rainbow starts now (20:00)"], EventReminders.Due(entries, 0, new DateTime(2025, 3, 3, 19, 59, 0), new DateTime(2025, 3, 3, 20, 0, 0)));
        // Back to back, the boundary chimes once; a gap past five minutes is a sleep and says nothing.
        Assert.Empty(EventReminders.Due(entries, 0, new DateTime(2025, 3, 3, 20, 0, 0), new DateTime(2025, 3, 3, 20, 1, 0)));
        Assert.Empty(EventReminders.Due(entries, 0, new DateTime(2025, 3, 3, 19, 50, 0), new DateTime(2025, 3, 3, 20, 0, 0)));
        Assert.Contains("start each entry with a time", Assert.Throws<ArgumentException>(() => EventReminders.Parse("rainbow 20:00")).Message);
        Assert.Contains("give the event a name", Assert.Throws<ArgumentException>(() => EventReminders.Parse("20:00, 21:00 x")).Message);
        Assert.Throws<ArgumentOutOfRangeException>(() => EventReminders.Due(entries, 61, DateTime.Now, DateTime.Now));
    }

    [Fact]
    public void RoomStepFightsTheTargetPullsLeversTakesTheDoorAndClaims()
    {
        TimeSpaceRoutes.Note(new RouteLeg('t', LeverBefore: 901));
        var doors = new RoomPortal[] { new(0, 10, 1, 2, false), new(1, 19, 10, 2, false), new(2, 1, 10, 2, true) };
        var self = new Position(10, 10);
        var toad = new NearbyMonster(31, 100, 12, 12, 80);

        Assert.Equal("cast castId=3 target=monster targetId=31", Said(RoomEngine.Decide(Room(0, 0, doors, target: 100), Scene([toad, toad with { Id = 30, HpPercent = 0 }]), Ctx, self, 3)));
        Assert.Equal("Wait: no monster 100 in the room yet", Said(RoomEngine.Decide(Room(0, 0, doors, target: 100), Scene(), Ctx, self, 3)));
        Assert.Equal(EngineKind.Stop, RoomEngine.Decide(Room(0, 0, doors, target: 100), Scene([toad]), Ctx, self, null).Kind);

        // A known lever is pulled in reach, and left alone while its bar runs or once pulled three times.
        var lever = new NearbyNpc(40, 901, 11, 11);
        Assert.Equal("npcRequest npcId=40", Said(RoomEngine.Decide(Room(0, 0, doors), Scene(npcs: [lever]), Ctx, self, 3, lever: _ => (0, 0))));
        Assert.Equal(EngineKind.Wait, RoomEngine.Decide(Room(0, 0, doors), Scene(npcs: [lever]), Ctx, self, 3, lever: _ => (1, 1000)).Kind);
        Assert.Equal("walk x=10 y=1", Said(RoomEngine.Decide(Room(0, 0, doors), Scene(npcs: [lever]), Ctx, self, 3, lever: _ => (3, 9000))));

        // The door taken least and not the one the run came by; the disabled one never; in reach it is taken.
        Assert.Equal("walk x=19 y=10", Said(RoomEngine.Decide(Room(0, 0, doors), Scene(), Ctx, self, 3, cameFrom: 't')));
        Assert.Equal("walk x=19 y=10", Said(RoomEngine.Decide(Room(0, 0, doors), Scene(), Ctx, self, 3, taken: door => door.Index == 0 ? 2 : 0)));
        Assert.Equal("portal", Said(RoomEngine.Decide(Room(0, 0, doors), Scene(), Ctx, new Position(10, 2), 3)));
        // Every open door pressed out: the blocker is fought, or the run waits with its reason.
        Assert.Equal("cast castId=3 target=monster targetId=31", Said(RoomEngine.Decide(Room(0, 0, doors), Scene([toad]), Ctx, self, 3, pressedHere: _ => 3)));
        Assert.Equal(RoomEngine.DoorsRefuse, RoomEngine.Decide(Room(0, 0, doors), Scene(), Ctx, self, 3, pressedHere: _ => 3).Reason);
        Assert.Equal("Wait: the exit is closed", Said(RoomEngine.Decide(Room(0, 0, [doors[2]]), Scene(), Ctx, self, 3)));

        // A scored room claims until a reward shows, then leaves, and stops past the limit.
        Assert.Equal("timeSpaceClaim", Said(RoomEngine.Decide(Room(0, 0, doors, scored: true), Scene(), Ctx, self, 3, claimsSent: 2)));
        Assert.Equal("timeSpaceLeave", Said(RoomEngine.Decide(Room(0, 0, doors, scored: true), Scene(), Ctx, self, 3, claimsSent: 1, tuning: new QuestTuning(1))));
        Assert.Equal(EngineKind.Stop, RoomEngine.Decide(Room(0, 0, doors, scored: true), Scene(), Ctx, self, 3, claimsSent: 3, leavesSent: 3).Kind);

        // Drops: none while a monster is near, the own or unowned nearest one otherwise, quest items only when wanted.
        var drops = new NearbyItem[] { new(1, 4, 11, 10, 99, false), new(2, 4, 14, 14, 0, false), new(3, 5, 10, 11, 0, true) };
        Assert.Null(RoomEngine.Pickup(Scene([toad], items: drops), Ctx, self, 7));
        Assert.Equal((2, "walk x=14 y=14"), RoomEngine.Pickup(Scene(items: drops), Ctx, self, 7) is { } walk ? (walk.DropId, Said(walk.Decision)) : default);
        Assert.Equal((3, "pickup dropId=3"), RoomEngine.Pickup(Scene(items: drops), Ctx, self, 7, questItem: vnum => vnum == 5) is { } take ? (take.DropId, Said(take.Decision)) : default);
        Assert.Equal('t', RoomEngine.SideOf((0, 1), (0, 0)));
    }

    [Fact]
    public void SharedRoomMapLeadsToUntriedDoorsThenToTheExit()
    {
        var instance = Random.Shared.Next(1, int.MaxValue);
        var explorer = RoomExplorer.For(instance, 1, 0, entering: true);
        var first = Room(0, 0, [new(0, 10, 1, 2, false), new(1, 19, 10, 2, false)]);
        explorer.Seen((0, 0), first.Portals);
        Assert.Equal(0, explorer.Next(first, (0, 0))!.Index);
        // The top door led to a dead end: the right one is next, and a door tried twice counts as shut.
        explorer.Crossed((0, 0), (10, 1), (0, -1));
        explorer.Seen((0, -1), []);
        Assert.Equal(1, explorer.Next(first, (0, 0))!.Index);
        Assert.Null(explorer.Next(first, (0, 0), (_, door) => door == (19, 10) ? 2 : 0));

        // The exit seen in the room to the right: from the first room the way leads there, and there the exit is taken.
        explorer.Crossed((0, 0), (19, 10), (1, 0));
        var last = Room(1, 0, [new(0, 1, 10, 2, false), new(1, 10, 19, 4, false)]);
        explorer.Seen((1, 0), last.Portals);
        Assert.Equal(((1, 0), (10, 19)), explorer.Exit);
        Assert.Equal(1, explorer.Next(first, (0, 0))!.Index);
        Assert.Equal(1, explorer.Next(last, (1, 0))!.Index);
        // Tried twice without leaving, the exit is refused until progress.
        explorer.ExitTried(7);
        explorer.ExitTried(7);
        Assert.True(explorer.ExitRefused);
        explorer.Progressed();
        Assert.Equal(1, explorer.Next(last, (1, 0))!.Index);
        Assert.False(explorer.ExitRefused);
        // The group keeps its map while it is used; entering again after a pause starts a new one.
        Assert.Same(explorer, RoomExplorer.For(instance, 1, 60_000));
        Assert.NotSame(explorer, RoomExplorer.For(instance, 1, 90_000, entering: true));
    }

    [Fact]
    public void ScriptedRouteWalksFirstPullsItsLeverFightsAndLeavesTheLastDoorToTheLeader()
    {
        var room = Room(0, 0, [new(0, 10, 1, 2, false), new(1, 19, 10, 3, false)]);
        var self = new Position(10, 10);
        var lever = new NearbyNpc(40, 902, 11, 10);
        var bat = new NearbyMonster(50, 101, 12, 10, 90);
        var leg = new RouteLeg('t', WalkFirst: 'r', LeverAfter: 902, KillAll: true);

        Assert.Equal("walk x=19 y=10", Said(RouteEngine.Decide(leg, room, Scene(), Ctx, self, 3, true, walkedFirst: false, leverDue: true)));
        Assert.Equal("cast castId=3 target=monster targetId=50", Said(RouteEngine.Decide(leg, room, Scene([bat], [lever]), Ctx, self, 3, true, true, true)));
        Assert.Equal("npcRequest npcId=40", Said(RouteEngine.Decide(leg, room, Scene(npcs: [lever]), Ctx, self, 3, true, true, true)));
        Assert.Equal(RouteEngine.LeverNotAnswered, RouteEngine.Decide(leg, room, Scene(npcs: [lever]), Ctx, self, 3, true, true, leverDue: false).Reason);
        Assert.Equal(RouteEngine.LeverByAnother, RouteEngine.Decide(leg, room, Scene(npcs: [lever]), Ctx, self, 3, true, true, true, puller: false).Reason);
        Assert.Equal("walk x=10 y=1", Said(RouteEngine.Decide(leg, room, Scene(), Ctx, self, 3, true, true, true)));
        Assert.Equal(RouteEngine.WaitingForLastDoor, RouteEngine.Decide(leg with { LeaderOnly = true }, room, Scene(), Ctx, self, 3, false, true, true).Reason);
        Assert.Equal(RouteEngine.RouteEnds, RouteEngine.Decide(leg with { Stay = true }, room, Scene(), Ctx, self, 3, true, true, true).Reason);
        // An 'x' door in another state than the one asked: the room waits.
        Assert.Equal(RouteEngine.DoorClosed, RouteEngine.Decide(new RouteLeg('x', OpenWhen: 4), room, Scene(), Ctx, self, 3, true, true, true).Reason);

        // The group: the first member seen in line pulls; the leader waits for the others, members for the leader.
        GroupMember[] order = [new(7, 0), new(8, 1), new(9, 2)];
        Assert.True(RouteEngine.Pulls(order, Scene(players: [new(9)]), 8));
        Assert.False(RouteEngine.Pulls(order, Scene(players: [new(7)]), 8));
        Assert.True(RouteEngine.HoldsForGroup(true, true, order, Scene(players: [new(8)]), 7, 1000));
        Assert.True(RouteEngine.HoldsForLeader(true, false, order, Scene(players: [new(7)]), 10_000));
        Assert.False(RouteEngine.HoldsForLeader(true, false, order, Scene(), 10_000));
    }

    [Fact]
    public void SeedsSayWhoOfTheGroupStillHasToBuy()
    {
        TimeSpaceSeeds.Clear();
        BagContent Seeds(int count) => new(2, 48, [new(0, TimeSpaceSeeds.SeedVNum, count, null, null, null, null, 0)]);
        Assert.True(TimeSpaceSeeds.Note(1, [Seeds(3), Seeds(1)]));
        Assert.False(TimeSpaceSeeds.Note(1, [Seeds(4)]));
        Assert.True(TimeSpaceSeeds.Note(2, [Seeds(12)]));
        Assert.True(TimeSpaceSeeds.Note(3, []));
        Assert.Equal([1, 3], TimeSpaceSeeds.Short([1, 2, 3, 4]));
        Assert.True(TimeSpaceSeeds.Lacks(3));
        Assert.False(TimeSpaceSeeds.Lacks(4));

        TimeSpaceSeeds.Want([1, 2], 10, 1000);
        Assert.Equal(10, TimeSpaceSeeds.WantedBy(1, 1000 + TimeSpaceSeeds.WantedForMs));
        Assert.Null(TimeSpaceSeeds.WantedBy(1, 1001 + TimeSpaceSeeds.WantedForMs));
        TimeSpaceSeeds.Failed(1, 5000);
        Assert.True(TimeSpaceSeeds.FailedLately(1, 5000 + TimeSpaceSeeds.FailedForMs));
        Assert.Null(TimeSpaceSeeds.WantedBy(1, 6000));
        TimeSpaceSeeds.Clear();
        Assert.Null(TimeSpaceSeeds.Of(1));
    }
}
