/*
 * Tests that drive the event, minigame, travel and quest runners against a simulated world
 * attached to a platform host. Each test moves a clock by hand between ticks and checks the reason
 * every tick returns, what the character said, and where it ended up. The pure deciders are called
 * directly with fixed inputs: event and raid decisions, portal-graph routing and exploring, grid
 * paths, map danger, quest planning and quest chips. Game names come from data generated once into
 * a fresh temporary folder, and every test shares them. Each runner test attaches its own
 * character id.
 */
using System.Text.Json.Nodes;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.GameData;
using SolnoRio.Loader.Stubs;
using Xunit;

namespace SolnoRio.Loader.Tests;

/// <summary>The runners of the engines, each over a stand-in world its acts change, and the rules under them.</summary>
public class EngineRunnerTests
{
    /// <summary>
    /// Static, so the game data is generated and loaded once for the class and shared by every
    /// test.
    /// </summary>
    static readonly GameNames Names = MadeUpNames();

    static GameNames MadeUpNames()
    {
        // The "N" format writes the GUID as 32 hex digits without hyphens, so each run gets a
        // folder name not used before.
        var folder = Path.Combine(Path.GetTempPath(), "solnorio-game-" + Guid.NewGuid().ToString("N"));
        GameDataMaker.Make(folder);
        return GameNames.Load(folder);
    }

    /// <summary>
    /// Builds a world holding only a character. The level defaults to 70 unless a test passes a
    /// lower one.
    /// </summary>
    static World At(int id, int map, int x, int y, int level = 70) =>
        new() { Character = new() { Id = id, Level = level, Map = map, X = x, Y = y } };

    /// <summary>
    /// Awaits the ticks one after another and keeps each reason. It calls between after every tick,
    /// including the last, so a clock step or a world change lands before the next tick runs.
    /// </summary>
    static async Task<List<string>> Ticks(int count, Func<Task<string>> tick, Action? between = null)
    {
        var reasons = new List<string>();
        for (var i = 0; i < count; i++)
        {
            reasons.Add(await tick());
            between?.Invoke();
        }
        return reasons;
    }

    /// <summary>
    /// A behaviour step that always reports fighting. The event runner passes its reason through
    /// once the character is inside.
    /// </summary>
    static readonly BehaviourStep Fight = _ => Task.FromResult(new BehaviourTick("fight", "act", "fighting"));

    [Fact]
    public async Task EventModeWalksToTheGateTalksAsksConfirmsAndStaysOrAnswersTheInvitation()
    {
        await using var host = new WorldPlatform();
        var world = At(501, 1, 10, 10);
        // The gate NPC stands ten cells east of the character and has two runs of type 150. The
        // one with subtype 1 moves the character to map 150 at (5, 5), which the assert after the
        // ticks checks.
        world.Maps[1] = new()
        {
            Npcs = [new() { Id = 3453, Vnum = EventModeOptions.LandOfDeathGate, X = 20, Y = 10, Runs = [new() { RunType = 150 }, new() { RunType = 150, RunSubtype = 1, ToMap = 150, ToX = 5, ToY = 5 }] }],
        };
        // The runners read now through a closure. The tick helper adds GateStepMs after each tick,
        // so one gate step's worth of time has passed by every tick.
        long now = 0;
        var gate = new EventModeRunner(host.Platform, await host.AttachAsync(world),
            new EventModeOptions(EventModeOptions.LandOfDeathLevel, false, EventModeOptions.LandOfDeathGate, EventModeOptions.LandOfDeathRunType, false, EventModeOptions.LandOfDeathMap), () => now);
        // Four ticks go through the gate sequence. The last two come from the Fight step after the
        // move.
        Assert.Equal(["walk to the gate NPC", "talk to the gate NPC", "ask the gate NPC to enter", "confirm the entry", "fighting", "fighting"],
            await Ticks(6, async () => (await gate.TickAsync(Fight, default)).Reason, () => now += EventModeEngine.GateStepMs));
        Assert.Equal((150, 5, 5), (world.Character.Map, world.Character.X, world.Character.Y));
        // Only two outbound lines are recorded: the talk and the run request with subtype 0. The
        // walk and the confirmation add nothing here.
        Assert.Equal(["talk 3453", "run 150 0"], world.Said);

        // Invited to a rainbow battle it joined: the answer goes out, and once moved it stays inside.
        var invited = At(502, 1, 10, 10);
        // Dialog type 8 is in the InvitationTypes list below, so this invitation is answered.
        invited.Dialog = new() { Sequence = 4, Topic = "event", Type = 8, Message = "Rainbow Battle" };
        var answer = new EventModeRunner(host.Platform, await host.AttachAsync(invited),
            new EventModeOptions(1, true, 0, 0, false, InvitationTypes: [1, 8]), () => now);
        Assert.Equal(["answer yes to the invitation", "a fight between players: staying inside"],
            await Ticks(2, async () => (await answer.TickAsync(Fight, default)).Reason, () => (invited.Character.Map, invited.Epochs.Scene) = (2, 2)));
        // The invitation answer goes out as a single "register event" line.
        Assert.Equal(["register event"], invited.Said);
    }

    [Fact]
    public void EventDecisionsKeepTheLevelFloorTheEmptyTypeListTheRaidWindowAndTheGiveUp()
    {
        var ctx = new ActionContext(9, 1, 1);
        var here = new Position(1, 1);
        var invitation = new DialogShown(3, 100, DialogAnswerKind.Choice, "event", "", true, true, 1, "Instant Combat");
        var options = new EventModeOptions(20, true, 0, 0, false, InvitationTypes: []);
        // Fixes the options, invitation, context and position. Map 1, time 1000, level 30 and no
        // raid are the defaults that a call overrides by name.
        EngineDecision? Decide(EventMemory memory, int map = 1, long now = 1000, bool raid = false, EventModeOptions? with = null, int level = 30) =>
            EventModeEngine.Decide(with ?? options, level, map, invitation, null, ctx, here, memory, now, raid);

        // Level 19 is under the floor of 20 in the options, so the decision is Stop.
        Assert.Equal(EngineKind.Stop, Decide(new(), level: 19)!.Kind);
        // An empty list of types is the ordinary event: its invitation is answered.
        var memory = new EventMemory();
        Assert.Equal("eventRegister", Decide(memory)!.Request!.Action);
        // The entry window is counted from the decision time: 1000 + EntryWindowMs. The map the
        // invitation came on, map 1, is remembered as outside.
        Assert.Equal(1000 + EventModeEngine.EntryWindowMs, memory.EntryUntilMs);
        Assert.Equal(1, memory.OutsideMap);
        // Moved: inside it has nothing to do, or stops when asked to; back out, the next invitation is waited for.
        Assert.Null(Decide(memory, map: 7, now: 5000));
        Assert.Equal(7, memory.InsideMap);
        Assert.Equal(EngineKind.Stop, Decide(memory, map: 7, with: options with { StopWhenDone = true })!.Kind);
        // Back on map 1 at 6000, the runner waits to be moved again and forgets the inside map.
        Assert.Equal("the invitation was answered: waiting to be moved", Decide(memory, map: 1, now: 6000)!.Reason);
        Assert.Null(memory.InsideMap);
        // A raid keeps the entry open for half an hour; the give-up stops an event that lasts.
        var raid = new EventMemory();
        // The same invitation, decided as a raid, opens the longer raid entry window.
        Decide(raid, raid: true);
        Assert.Equal(1000 + EventModeEngine.RaidEntryWindowMs, raid.EntryUntilMs);
        // With the raid answered at 1000 and GiveUpMs at 60 000, time 61 000 stops. The call at 60
        // 999 below still returns null.
        Assert.Equal(EngineKind.Stop, Decide(raid, map: 7, now: 61_000, with: options with { GiveUpMs = 60_000 })!.Kind);
        Assert.Null(Decide(raid, map: 7, now: 60_999, with: options with { GiveUpMs = 60_000 }));

        // The raid leader invites the members in sight that are not in yet, the same one again after a while.
        var leader = new RaidLeader(new RaidLeaderOptions([9, 11, 12]));
        // The third list puts ids 11 and 12 in sight.
        var scene = new SceneContent([], [], [new(11), new(12)], []);
        // Without a list of members already in, nobody is invited.
        Assert.Null(leader.Turn(null, null, scene, ctx, 0));
        // 9 and 11 are already in, so 12 is the one in sight that gets the invite.
        Assert.Equal(12, leader.Turn([9, 11], null, scene, ctx, 0)!.Fields["targetId"]);
        // At 5 000 the invite to 12 is not repeated. It comes again once InviteEveryMs has passed
        // since the first one at 0.
        Assert.Null(leader.Turn([9, 11], null, scene, ctx, 5_000));
        Assert.Equal(12, leader.Turn([9, 11], null, scene, ctx, RaidLeader.InviteEveryMs)!.Fields["targetId"]);
    }

    [Fact]
    public async Task MinigamePlaysRoundByRoundClaimsTheLevelAndCloses()
    {
        await using var host = new WorldPlatform();
        var world = At(503, 1, 5, 5);
        // The minigame starts open, in its entry phase, with no score.
        world.Minigame = JsonNode.Parse("""{ "open": true, "game": "sawMill", "phase": "entry", "score": 0, "level": 3 }""");
        long now = 0;
        // The last argument is a delay that completes at once, so the test never waits in real
        // time.
        var runner = new MinigameRunner(host.Platform, await host.AttachAsync(world), new MinigameOptions("sawMill", 2, 2, 10, 5).Checked(), () => now, (_, _) => Task.CompletedTask);
        var ticks = new List<BehaviourTick>();
        // The cap of 20 ticks ends the loop even if the runner never reports stop.
        while (ticks.Count < 20 && ticks.LastOrDefault()?.Status != "stop")
        {
            ticks.Add(await runner.TickAsync(default));
            // One button interval passes per tick, so each tick can act.
            now += MinigameEngine.ButtonEveryMs;
        }
        // The reasons of one round, which appears twice: two games are played to the target level.
        var round = new[] { "starting the game", "playing the game", "enough at 12 points: letting the game end", "sending the score 12", "taking the reward of level 2" };
        Assert.Equal(["entering the game", .. round, "playing again", .. round, "closing the game: 2 game(s) played, 2 at the target level", "done: 2 game(s) played, 2 at the target level"],
            ticks.Select(tick => tick.Reason));
        // Every tick but the final stop sent something to the game.
        Assert.All(ticks.SkipLast(1), tick => Assert.True(tick.Sent));
        // Closing the game clears the minigame state in the world.
        Assert.Null(world.Minigame);
    }

    [Fact]
    public async Task TravelGoesHopByHopThroughTheTeleporterAroundTheStrongMap()
    {
        await using var host = new WorldPlatform();
        var world = At(504, 1, 10, 10, level: 10);
        // Map 1 has two portals: one to map 4, and one at (30, 10) to map 2 that lands at (5, 5).
        world.Maps[1] = new() { Portals = [new() { X = 10, Y = 30, ToMap = 4 }, new() { X = 30, Y = 10, ToMap = 2, ToX = 5, ToY = 5 }] };
        world.Maps[2] = new() { Npcs = [new() { Id = 3602, Vnum = 600, X = 8, Y = 8, Runs = [new() { RunType = 1, ToMap = 3, ToX = 1, ToY = 1 }] }] };
        var graph = new PortalGraph();
        // Hop list: map 1 to 4 to 3, or map 1 to 2, then map 2 to 3 by the teleporter NPC 3602
        // with run type 1.
        foreach (var hop in new RouteHop[] { new(1, 10, 30, 4), new(1, 30, 10, 2), new(4, 9, 9, 3), new(2, 8, 8, 3, new NpcLink(2, 3602, 1, 0, new Position(8, 8))) })
            graph.Add(hop);
        var danger = MapDanger.Parse("4 101:5", Names.Monster);
        // Without avoidance, the shortest route to map 3 goes through map 4.
        Assert.Equal([4, 3], graph.Route(1, 3, null)!.Select(hop => hop.To));

        var learned = new List<string>();
        var trip = new TravelRunner(host.Platform, await host.AttachAsync(world), graph, 3, learned.Add)
        {
            Avoid = danger.AvoidFor(graph, 1, 3, 10),
            Clock = () => 0,
        };
        var reasons = await Ticks(4, async () => (await trip.TickAsync(default)).Reason);
        // The first goal was the portal to map 2, which shows map 4 was avoided.
        Assert.Equal(new Position(30, 10), trip.LastGoal);
        Assert.True(trip.UsingItem);
        reasons.Add((await trip.TickAsync(default)).Reason);
        Assert.Equal(["walk to the portal", "take the portal", "talk to the teleporter", "ask the teleporter for the map", "arrived"], reasons);
        Assert.Equal((3, 1, 1), (world.Character.Map, world.Character.X, world.Character.Y));
        // Every hop on this trip was already known, so nothing was learned.
        Assert.Empty(learned);

        // A portal of unknown destination is explored once, and the crossing is learned and reported with the build.
        var explorer = At(505, 5, 3, 3);
        explorer.Maps[5] = new() { Portals = [new() { X = 3, Y = 4, ToMap = 6 }] };
        // A destination of 0 marks a portal that leads somewhere unknown. Exploring takes it.
        graph.Add(new(5, 3, 4, 0));
        var explore = new TravelRunner(host.Platform, await host.AttachAsync(explorer), graph, 3, learned.Add);
        Assert.Equal(["take the portal", "waiting for the map to announce its portals"], await Ticks(2, async () => (await explore.TickAsync(default)).Reason));
        // Taking the unknown portal reports exactly one learned crossing.
        Assert.Equal([new string('0', 64)], learned);
        // The crossing to map 6 is now a known single hop.
        Assert.Equal(6, Assert.Single(graph.Route(5, 6, null)!).To);
    }

    [Fact]
    public void PortalGraphRoutesAroundAvoidedMapsKeepsItsSideLearnsAndIsKeptInItsFile()
    {
        var graph = new PortalGraph();
        // Map 1 reaches map 3 through map 2, or through map 9 by NPC 77. It also has a portal of
        // unknown destination at (20, 20).
        foreach (var hop in new RouteHop[] { new(1, 5, 5, 2), new(2, 5, 5, 3), new(1, 9, 9, 9, new NpcLink(1, 77, 2, 0)), new(9, 1, 1, 3), new(1, 20, 20, 0) })
            graph.Add(hop);
        // Routing to the same map gives an empty route, not null.
        Assert.Empty(graph.Route(1, 1, null)!);
        Assert.Equal([2, 3], graph.Route(1, 3, null, false)!.Select(hop => hop.To));
        // Avoiding map 2 leaves the teleporter way through map 9.
        Assert.Equal([9, 3], graph.Route(1, 3, map => map == 2)!.Select(hop => hop.To));
        // With map 2 avoided and teleporters off, no route remains.
        Assert.Null(graph.Route(1, 3, map => map == 2, teleporters: false));
        // Restricting map 1 to the side that holds only (20, 20) leaves no known hop to map 3.
        Assert.Null(graph.Route(1, 3, null, false, new GridSide(1, new HashSet<Position> { new(20, 20) }).Holds));

        // Explore offers the unknown portal first, once per character; a crossing teaches its destination.
        graph.PortalAsked(graph.Explore(1, 3, 8, null)!, 8);
        Assert.Equal((5, 5), graph.Explore(1, 3, 8, null) is { } next ? (next.X, next.Y) : default);
        Assert.Null(graph.Explore(1, 3, 8, map => map == 2));
        // Landing next to the unknown portal teaches its destination. A second report of that
        // crossing returns false.
        Assert.True(graph.Learn(1, new Position(21, 20), 4));
        Assert.False(graph.Learn(1, new Position(20, 20), 4));
        Assert.True(graph.Announced(1) && !graph.Announced(3) && graph.AwaitsPortals(3, 8));

        var file = Path.Combine(Path.GetTempPath(), "solnorio-graph-" + Guid.NewGuid().ToString("N"), "portal-graph.json");
        // Loading a file that does not exist yields a graph with no routes.
        Assert.Null(PortalGraph.Load(file).Route(1, 4, null));
        graph.Save(file);
        Assert.Equal(graph.Route(1, 4, null), PortalGraph.Load(file).Route(1, 4, null));
        // The NPC link survives the save and load, so the avoiding route still names NPC 77.
        Assert.Equal(77, PortalGraph.Load(file).Route(1, 3, map => map == 2)![0].Npc!.Npc);

        // The grid walk: around the wall, at most so many cells at a time; none to a closed cell.
        var cells = Enumerable.Range(0, 25).Select(cell => cell % 5 != 2 || cell / 5 == 4).ToArray();
        var grid = new MapGrid(5, 5, cells);
        // With at most 4 cells per step, the next waypoint is the gap. With 10, the goal on the
        // far side is reached in one waypoint.
        Assert.Equal(new Position(2, 4), GridPath.NextWaypoint(grid, new(0, 0), new(4, 0), 4));
        Assert.Equal(new Position(4, 0), GridPath.NextWaypoint(grid, new(0, 0), new(4, 0), 10));
        // A closed goal cell has no path. A cell outside the 5-wide grid is not passable.
        Assert.Null(GridPath.NextWaypoint(grid, new(0, 0), new(2, 0), 10));
        Assert.False(grid.Passable(5, 0));

        // A teleporter asked at clock 0 is waited on, not asked again.
        var ctx = new ActionContext(506, 2, 1);
        var link = new NpcLink(2, 3602, 1, 0);
        NearbyNpc[] npcs = [new(3602, 600, 1, 1)];
        // At time 0 the runner asks the NPC, then runs the request. At 100 it only waits, because
        // the request was already sent.
        Assert.Equal(["npcRequest", "npcRun", "the map was asked: waiting to be moved"],
            new[] { 0L, 0, 100 }.Select(now => TravelEngine.Teleport(ctx, new Position(1, 1), link, npcs, now)).Select(d => d.Request?.Action ?? d.Reason));
    }

    [Fact]
    public void MapDangerReadsTheShippedTableAndQuestDataPlansStepsAndChips()
    {
        var shipped = MapDanger.Shipped(Names.Monster);
        // The shipped table gives maps 1 to 3 the levels 0, 5 and 30.
        Assert.Equal((0, 5, 30), (shipped.Level(1), shipped.Level(2), shipped.Level(3)));
        // Lines ending in CRLF parse the same as plain newlines.
        var crlf = MapDanger.Parse("2 100:12 300:1\r\n3 101:8 102:1\r\n", Names.Monster);
        Assert.Equal((5, 30), (crlf.Level(2), crlf.Level(3)));
        // Map 3 at level 30 is too strong for level 20, not for level 25. Level 0 also gives
        // false.
        Assert.True(shipped.TooStrongFor(3, 20));
        Assert.False(shipped.TooStrongFor(3, 25) || shipped.TooStrongFor(3, 0));

        QuestEntry Entry(int slot, int quest, params (int Current, int Maximum)[] objectives) =>
            new(slot, quest, Names.QuestDefinition(quest)!.Goal, false, [.. objectives.Select(objective => new QuestObjective(objective.Current, objective.Maximum))]);
        QuestStep Next(QuestEntry entry) => QuestPlanner.Next(Names.QuestDefinition(entry.Quest)!, entry, Names.QuestScript(entry.Quest));
        var hunt = Next(Entry(5, 1000, (2, 5)));
        // Two of five toads are killed, so the step is to kill the remaining 3.
        Assert.Equal((QuestStepKind.Kill, 100, 3, new QuestTarget(2, 10, 12), true), (hunt.Kind, hunt.Target, hunt.Count, hunt.Place, hunt.OnlyAnArrow));
        Assert.Equal("Talk to Village Elder", QuestPlanner.Describe(Next(Entry(1, 1001)), Names));
        Assert.Equal(new QuestTarget(1, 8, 9), Next(Entry(1, 1001)).Place);
        Assert.Equal("Capture 2 × Meadow Toad", QuestPlanner.Describe(Next(Entry(2, 1002)), Names));
        Assert.Equal("Capture 1 × Mine Bat", QuestPlanner.Describe(Next(Entry(2, 1002, (2, 2), (0, 1))), Names));
        // A finished entry plans Done whatever its objectives are.
        Assert.Equal(QuestStepKind.Done, QuestPlanner.Next(Names.QuestDefinition(1000)!, Entry(5, 1000) with { Finished = true }).Kind);
        Assert.Equal("Not automated: goal type 99 is not automated",
            QuestPlanner.Describe(QuestPlanner.Next(new QuestDefinition(1, 99, [], null, 1, null), Entry(1, 1000)), null));

        var chips = QuestChips.From(new QuestsContent([Entry(2, 1002, (2, 2), (0, 1)), Entry(5, 1000, (2, 5))]), Names);
        Assert.Equal(["Meadow Toad 2/5", "Mine Bat 2/2"], chips.Select(chip => chip.Text));
        // The tip joins the name, the description, each objective, the next step, the state, and
        // the quest and slot on separate lines.
        Assert.Equal("The Toad Problem\nThe elder wants the meadow's toads gone.\nObjective 1: 2 of 5\nNext: Kill 3 × Meadow Toad\nIn progress\nQuest 1000, slot 5", chips[0].Tip);
        Assert.All(chips, chip => Assert.True(chip.IsQuest));
        // Without game names, the chip falls back to the quest number.
        Assert.Equal("Quest 1000 2/5", QuestChips.From(new QuestsContent([Entry(5, 1000, (2, 5))]), null)[0].Text);
    }

    [Fact]
    public async Task QuestRunnerTalksTravelsAndHuntsAndTheKeeperRestartsItThenGivesUp()
    {
        await using var host = new WorldPlatform();
        var world = At(507, 1, 0, 0, level: 10);
        world.Maps[1] = new() { Npcs = [new() { Id = 3300, Vnum = 300, X = 8, Y = 9 }], Portals = [new() { X = 20, Y = 20, ToMap = 2, ToX = 10, ToY = 12 }] };
        world.Maps[2] = new() { Monsters = [new() { Id = 4100, Vnum = 100, X = 12, Y = 12 }] };
        world.Quests = [new() { Slot = 5, Quest = 1001, Goal = 12 }];
        var graph = new PortalGraph();
        graph.Add(new(1, 20, 20, 2));
        var session = await host.AttachAsync(world);
        long now = 0;
        var makes = 0;
        // Counts every runner built, so the keeper's restarts show up in the count.
        QuestRunner Make() { makes++; return new QuestRunner(host.Platform, session, Names, () => now) { CastId = 3, Graph = graph }; }
        var runner = Make();
        // Formats each tick as status, quest, step and reason.
        async Task<string> Tick() => (await runner.TickAsync(default)) is var tick ? $"{tick.Status} {tick.Quest} {tick.Step}: {tick.Reason}" : "";

        Assert.Equal(["act 1001 Talk to Village Elder: walk to the NPC", "act 1001 Talk to Village Elder: talk to the NPC"], await Ticks(2, Tick));
        Assert.Equal(["talk 3300"], world.Said);
        // The server moves the story on: the hunt lies on the next map, reached by its portal.
        world.Quests = [new() { Slot = 5, Quest = 1000, Goal = 1, Objectives = [new() { Maximum = 5 }] }];
        Assert.Equal(["act 1000 Kill 5 × Meadow Toad: walk to the portal", "act 1000 Kill 5 × Meadow Toad: take the portal", "act 1000 Kill 5 × Meadow Toad: cast on the monster"],
            await Ticks(3, Tick));
        world.Quests[0].Objectives[0].Current = 1;
        Assert.Equal("wait 1000 Kill 4 × Meadow Toad: nothing of number 100 in sight", await Tick());

        // The keeper: a stopped runner waits 30 s for a new one; a sent act resets the stuck clock; 15 minutes stuck gives up.
        world.Quests = [];
        var keeper = new QuestPersistence(Make, () => now, processId: 507);
        async Task<string> Keep(long at) { now = at; var tick = await keeper.TickAsync(default); return $"{tick.Status} {makes}: {tick.Reason}"; }
        // The count is 2: the runner above plus the keeper's first one. With no quest, the keeper
        // waits 30 s before trying again.
        Assert.Equal("wait 2: no quest in progress that the game data describes: trying again in 30 s", await Keep(0));
        // At 29 001 ms, 999 ms are left, reported as 1 s.
        Assert.Equal("wait 2: no quest in progress that the game data describes: trying again in 1 s", await Keep(29_001));
        // At exactly 30 000 the keeper builds a new runner.
        Assert.StartsWith("wait 3:", await Keep(30_000));
        world.Quests = [new() { Slot = 5, Quest = 1001, Goal = 12 }];
        (world.Character.Map, world.Character.X, world.Character.Y, world.Epochs.Scene) = (1, 0, 0, 9);
        Assert.StartsWith("act 4: Talk to Village Elder", await Keep(60_000));
        world.Quests = [];
        Assert.StartsWith("wait 4:", await Keep(61_000));
        Assert.StartsWith("wait 5:", await Keep(900_000));
        // Long after the last act sent at 60 000, the keeper stops and logs that it gave up.
        Assert.Equal("stop 6: stuck for 15 minutes: no quest in progress that the game data describes", await Keep(961_000));
        // The give-up log line carries the processId given to the keeper.
        Assert.Contains(TestSetup.LogLines("quest.stuck.gave-up"), line => line.GetProperty("fields").GetProperty("processId").GetInt32() == 507);
    }
}
