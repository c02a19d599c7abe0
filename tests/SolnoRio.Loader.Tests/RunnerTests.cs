/*
 * End-to-end checks of the runners: each test parses a JSON world, attaches it through
 * WorldPlatform, drives a runner, a behaviour loop or the program's entry point, then inspects the
 * world's character, bags and the lines it was sent. Time is a local counter that the helpers set
 * before each tick, and Instant replaces real waiting so plans run at once. Headless swaps
 * AgentRun's attach and licensing hooks and returns a closure that puts them back, which each test
 * calls when done. MadeUpGame writes a small game-data folder from which names, gear elements,
 * monster skills and effect cards are read.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json.Nodes;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.GameData;
using SolnoRio.Loader.Core.Licensing;
using SolnoRio.Loader.Platform;
using SolnoRio.Loader.Stubs;
using Xunit;

namespace SolnoRio.Loader.Tests;

/// <summary>The runners' jobs, each over the stand-in's world served through the program's platform.</summary>
public class RunnerTests
{
    static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Replaces the plan runner's delay so waits end at once; tests that need the world to change
    /// during a wait pass their own delegate instead.
    /// </summary>
    static readonly Func<TimeSpan, CancellationToken, Task> Instant = (_, _) => Task.CompletedTask;

    static World W(string json) => World.Parse(json);

    /// <summary>
    /// Reads the agent state and builds a context from the identity id, map id and scene epoch, so
    /// the world must have an identity and a map.
    /// </summary>
    static async Task<ActionContext> Context(IPlatformServices platform, AgentSession session)
    {
        var state = await platform.GetAgentStateAsync(session, None);
        return new ActionContext(state.Identity.Value!.Id, state.Map.Value!.Id, state.Epochs.Scene);
    }

    /// <summary>
    /// Builds the loop a real run would: --agent-run 1, the given flags and --confirm-send, so acts
    /// are sent, with the test's clock and empty game names.
    /// </summary>
    static BehaviourLoop Loop(IPlatformServices platform, AgentSession session, Func<long> clock, params string[] flags)
        => BehaviourFactory.Create(platform, session, RunCommand.Parse(["--agent-run", "1", .. flags, "--confirm-send"]), clock, null, new QuestInputs(GameNames.Empty));

    /// <summary>A game folder of gloves and boots against water, a pendant, a water toad and its tongue lash, and an effect card.</summary>
    internal static string MadeUpGame()
    {
        // A fresh folder under the temp path for each call, so no two tests share game data.
        var folder = Path.Combine(Path.GetTempPath(), "solnorio-runners-" + Guid.NewGuid().ToString("N"));
        // Four data tables and an empty icon list; the ELEMENT arrays of the gloves and boots are
        // what the resistance choice later compares.
        GameDataMaker.Make(folder, """
            {"item.dat":[{"VNUM":2,"NAME":"Leather Gloves","INDEX":[0, 3, 1],"ELEMENT":[0, 0, 10, 5, 0, 3]},
              {"VNUM":20,"NAME":"Frost Gloves","INDEX":[0, 3, 1],"ELEMENT":[0, 0, 0, 40, 0, 0]},
              {"VNUM":21,"NAME":"Frost Boots","INDEX":[0, 4, 1],"ELEMENT":[0, 0, 0, 30, 0, 0]},
              {"VNUM":22,"NAME":"Plain Boots","INDEX":[0, 4, 1]},{"VNUM":4321,"NAME":"Wolf Pendant","INDEX":[0, 11, 1]}],
             "monster.dat":[{"VNUM":100,"NAME":"Meadow Toad","LEVEL":5,"ATTRIB":[2, 10],"SKILL":[200]}],
             "skill.dat":[{"VNUM":200,"NAME":"Tongue Lash","TARGET":[1, 3],"COOLDOWN":20}],
             "card.dat":[{"VNUM":500,"NAME":"Strength Up","DESC":"Attack rises by 10."}],"icons":[]}
            """);
        return folder;
    }

    internal static GameNames MadeUpNames() => GameNames.Load(MadeUpGame());

    [Fact]
    public async Task GroupJoinWalksToTheLeaderOnAnotherMapJoinsItsTimeSpaceAndRejoinsAfterALoss()
    {
        // The character starts on map 1 at 10,10, and a portal at 20,10 leads to map 2.
        var world = W("""{"character":{"id":1,"map":1,"x":10,"y":10},"maps":{"1":{"portals":[{"x":20,"y":10,"toMap":2,"toX":5,"toY":5}]}}}""");
        await using var worlds = new WorldPlatform();
        var session = await worlds.AttachAsync(world);
        long now = 0;
        // The book holds the group's notes and the graph the known routes; the runner gets this
        // graph for any map and reads the local clock.
        var (book, graph) = (new GroupBook(), new PortalGraph());
        graph.Add(new RouteHop(1, 20, 10, 2));
        var runner = new GroupJoinRunner(worlds.Platform, session, book, _ => graph, _ => { }, () => now);
        // The character's own place is noted as id 1; the leader is noted as id 9 by Tick.
        book.Note(1, new GroupPlace(1, 10, 10, null, false), 7, false, false, now);
        var leader = new GroupPlace(2, 8, 5, null, false);
        // Moves the clock one second and renotes the leader before each tick, so the leader's note
        // is always fresh.
        Task<BehaviourTick> Tick(GroupPlace at)
        {
            now += 1000;
            book.Note(9, at, 7, true, false, now);
            return runner.TickAsync(None);
        }

        // Up to six ticks to walk to the portal, cross and reach the leader at map 2, 8,5; the
        // loop stops early once there.
        for (var i = 0; i < 6 && (world.Character.Map, world.Character.X, world.Character.Y) != (2, 8, 5); i++)
            await Tick(leader);
        Assert.Equal((2, 8, 5), (world.Character.Map, world.Character.X, world.Character.Y));
        // At the leader's place the runner only reports being with the others.
        Assert.Equal("with the others", (await Tick(leader)).Reason);

        // The leader goes into the group's time-space: a stone beside the character is asked, then the invitation accepted.
        world.Room = JsonNode.Parse("""{"map":2,"scored":false,"rewards":0,"portals":[],"stones":[{"x":9,"y":6}]}""");
        // The leader's note moves to map 99, off the character's map, while the room shows a stone
        // at 9,6 beside the character at 8,5.
        var inside = new GroupPlace(99, 1, 1, null, false);
        // The first tick asks the stone and the line is sent.
        var asked = await Tick(inside);
        Assert.Equal(("ask the stone to join the group", true), (asked.Reason, asked.Sent));
        // A dialog with topic wreq appears, and the next tick accepts it.
        world.Dialog = new WorldDialog { Sequence = 5, Topic = "wreq" };
        Assert.Equal("accept to join the group's time-space", (await Tick(inside)).Reason);
        // Exactly two lines went out: the enter request and the acceptance.
        Assert.Equal(["timeSpaceEnter", "accept wreq"], world.Said);

        // Lost on the first map again, the character heads back unless a map is one to stay off.
        (world.Character.Map, world.Character.X, world.Character.Y) = (1, 10, 10);
        // The leader's note is refreshed on map 2 one second later.
        book.Note(9, leader, 7, true, false, now += 1000);
        // The character stands on map 1, which the predicate marks as one to stay off, so no
        // rejoin is tried.
        Assert.Null(await runner.RejoinAsync(map => map == 1, None));
        // With no map to stay off, rejoin returns a sent travel act.
        var back = await runner.RejoinAsync(_ => false, None);
        Assert.Equal(("travel", "act", true), (back!.Source, back.Status, back.Sent));
    }

    /// <summary>Runs headless over the worlds, a party behind a plan of the test's own; gives what puts the program's own attach and licensing back.</summary>
    static Action Headless(WorldPlatform worlds, AgentSession[] sessions, Plan plan)
    {
        // Keeps the current hooks so the returned action can restore them.
        var (attach, licensing) = (AgentRun.Attach, AgentRun.Licensing);
        // Each pid resolves to the session handed out for it; Single throws for any other pid.
        AgentRun.Attach = (pid, _, _) => Task.FromResult(((IPlatformServices)worlds.Platform, sessions.Single(session => session.ProcessId == pid)));
        // Licensing starts from a fresh temp folder under the chosen plan.
        AgentRun.Licensing = () => LicensingTests.Start(TestSigner.TempFolder(), plan: plan);
        return () => (AgentRun.Attach, AgentRun.Licensing) = (attach, licensing);
    }

    [Fact]
    public async Task AgentRunRunsOneAccountOrAPartyWithoutTheWindowAndRefusesABadPlan()
    {
        await using var worlds = new WorldPlatform();
        // A world for the given id at 20 of 100 HP, below the --rest threshold of 50 used below.
        World Low(int id) => W($$"""{"character":{"id":{{id}},"hp":{"current":20,"max":100} } }""");
        var (ann, bob) = (Low(1), Low(2));
        AgentSession[] sessions = [await worlds.AttachAsync(ann), await worlds.AttachAsync(bob)];
        var programs = Headless(worlds, sessions, Plan.Free);
        // Process ids as invariant-culture strings for the command lines and the expected output.
        var (first, second) = (sessions[0].ProcessId.ToString(CultureInfo.InvariantCulture), sessions[1].ProcessId.ToString(CultureInfo.InvariantCulture));

        // Without --confirm-send nothing reaches the game.
        var output = new StringWriter();
        // Exit code 0: the rest act is still decided and printed with not_confirmed, and the
        // character stays standing.
        Assert.Equal(0, AgentRun.Run(["--agent-run", first, "--seconds", "1", "--rest", "50,0"], output));
        Assert.Contains($"pid {first}: rest act: sit down to recover (not sent: not_confirmed)", output.ToString());
        Assert.False(ann.Character.Sitting);

        var plan = Path.GetTempFileName();
        // Wraps members in a v1 plan that runs one second.
        string Members(string members) => $$"""{"schemaVersion":"solnorio.party-plan/v1","seconds":1,"members":[{{members}}]}""";
        // Ann leads, and both members rest under 50 HP.
        var party = $$"""{"processId":{{first}},"leader":true,"args":["--rest","50,0"]},{"processId":{{second}},"args":["--rest","50,0"]}""";
        // A party runs several game clients at once: the free and the plus plans refuse it before any member plays.
        Assert.Equal("Needs the pro plan.", Refused(party, 1));
        AgentRun.Licensing = () => LicensingTests.Start(TestSigner.TempFolder(), plan: Plan.Plus);
        Assert.Equal("Needs the pro plan.", Refused(party, 1));
        // Neither refusal let a member act.
        Assert.False(ann.Character.Sitting || bob.Character.Sitting);

        AgentRun.Licensing = () => LicensingTests.Start(TestSigner.TempFolder(), plan: Plan.Pro);
        // Under the pro plan both members sit, and the leader's summary counts one action and the
        // time running out.
        Assert.Equal(0, AgentRun.Run(["--party", plan], output = new StringWriter()));
        Assert.True(ann.Character.Sitting && bob.Character.Sitting);
        Assert.Contains($"pid {second}: rest act: sit down to recover (sent)", output.ToString());
        Assert.Contains($"pid {first}: 1 actions, the time ran out", output.ToString());

        // Writes the members into the shared plan file, runs the party and returns the trimmed
        // output after checking the exit code.
        string Refused(string members, int code = 2)
        {
            File.WriteAllText(plan, Members(members));
            var refusal = new StringWriter();
            Assert.Equal(code, AgentRun.Run(["--party", plan], refusal));
            return refusal.ToString().Trim();
        }
        Assert.Equal("A party has at most one leader.", Refused("""{"processId":5,"leader":true},{"processId":6,"leader":true}"""));
        // Nine members, one over the limit.
        Assert.Equal("A party has 1 to 8 members.", Refused(string.Join(", ", Enumerable.Range(1, 9).Select(id => $$"""{"processId":{{id}}}"""))));
        // A member's own args are parsed, and the error carries its pid.
        Assert.Equal("pid 5: Unknown flag --fly.", Refused("""{"processId":5,"args":["--fly"]}"""));
        Assert.Equal("A member names its character or its process.", Refused("""{"leader":true}"""));
        // Puts AgentRun's attach and licensing hooks back.
        programs();
    }

    [Fact]
    public async Task APartyPlanOnAFreshProfileBringsTheMemberThroughThePortalItsMapShowsToItsRestingLeader()
    {
        await using var worlds = new WorldPlatform();
        // The leader is at 20 of 100 HP on map 1; the member is on map 2 beside a portal at 8,5
        // that lands on map 1 at 12,10.
        var leader = W("""{"character":{"id":1,"map":1,"x":10,"y":10,"hp":{"current":20,"max":100}}}""");
        var member = W("""{"character":{"id":2,"map":2,"x":5,"y":5},"maps":{"2":{"portals":[{"x":8,"y":5,"toMap":1,"toX":12,"toY":10}]}}}""");
        AgentSession[] sessions = [await worlds.AttachAsync(leader), await worlds.AttachAsync(member)];
        var programs = Headless(worlds, sessions, Plan.Pro);
        // A fresh profile: no portal graph beside the settings, the member's map shows the way.
        ProfileStore.ProtectedDirectory = TestSigner.TempFolder();
        var plan = Path.GetTempFileName();
        // Six seconds: the leader rests at 40,30 and the member follows with --group.
        File.WriteAllText(plan, $$"""
            {"schemaVersion":"solnorio.party-plan/v1","seconds":6,"members":[{"processId":{{sessions[0].ProcessId}},"leader":true,"args":["--rest","40,30"]},
             {"processId":{{sessions[1].ProcessId}},"args":["--group"]}]}
            """);

        Assert.Equal(0, Program.Main(["--party", plan]));
        // Cleared so later tests do not see this folder.
        ProfileStore.ProtectedDirectory = null;
        programs();
        Assert.True(leader.Character.Sitting);
        // The member crossed the portal to 12,10 and walked on to the leader's tile 10,10.
        Assert.Equal((1, 10, 10), (member.Character.Map, member.Character.X, member.Character.Y));
    }

    [Fact]
    public async Task AnAgentRunTakesThePetsSkillsAndTheResistingGearFromTheGameClientsData()
    {
        // A stand-in game client runs from its game folder, where the program finds the game's data.
        var folder = MadeUpGame();
        // The world file is written inside the game folder the client runs from.
        var world = Path.Combine(folder, "world.json");
        File.WriteAllText(world, """
            {"character":{"id":1,"x":10,"y":10},"pet":{"id":50,"vnum":100,"speed":5},
             "bags":[{"type":0,"items":[{"slot":0,"vnum":20,"equipType":3},{"slot":1,"vnum":21,"equipType":4}]},
              {"type":8,"items":[{"slot":3,"vnum":2,"equipType":3},{"slot":4,"vnum":22,"equipType":4}]}],
             "maps":{"1":{"monsters":[{"id":7,"vnum":100,"x":12,"y":10}],"npcs":[{"id":50,"vnum":100,"x":11,"y":10}]}}}
            """);
        // Starts a client process on this world from the game folder.
        using var client = await AgentLinkTests.StandIn(world, folder);
        var (console, output) = (Console.Out, new StringWriter());
        // Program.Main writes its report to the console, so the console is captured for the
        // asserts.
        Console.SetOut(output);
        try
        {
            // Five seconds with pet support and resistance, every act sent.
            Assert.Equal(0, Program.Main(["--agent-run", client.Id.ToString(CultureInfo.InvariantCulture), "--seconds", "5", "--pet-support", "--resistance", "--confirm-send"]));
        }
        finally
        {
            Console.SetOut(console);
            client.Kill();
            await client.WaitForExitAsync();
            // On Unix .NET keeps a named pipe as a CoreFxPipe_ file in the temp folder; the
            // client's is deleted so it does not outlive the test.
            File.Delete(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + AgentClient.PipeName(AgentPlatform.GameClientName, client.Id)));
        }
        // The pet's vnum 100 is the Meadow Toad, whose SKILL list gives Tongue Lash, 200.
        Assert.Contains($"pid {client.Id}: petSupport act: the pet's skill 200 on the monster (sent)", output.ToString());
        // The bag pair 20 and 21 is put on in place of the worn 2 and 22.
        Assert.Contains($"pid {client.Id}: resistance act: wear the pair that resists the fight (sent)", output.ToString());
    }

    [Fact]
    public async Task PetsAreFedFromTheBagsAndSentAtTheHuntedMonsterOncePerGuard()
    {
        var world = W("""
            {"character":{"id":1,"x":10,"y":10},"pet":{"id":50,"vnum":317,"speed":5},"partner":{"id":51},
             "bags":[{"type":1,"items":[{"slot":0,"vnum":2078,"quantity":2},{"slot":1,"vnum":2077}]},{"type":2,"items":[{"slot":4,"vnum":2663}]}],
             "maps":{"1":{"monsters":[{"id":7,"vnum":100,"x":12,"y":10}],"npcs":[{"id":50,"vnum":317,"x":11,"y":10},{"id":51,"vnum":318,"x":10,"y":11}]}},
             "signals":[{"seq":1,"kind":"announced","entityType":2,"entityId":50,"effect":5003,"state":0,"ageMs":100}]}
            """);
        await using var worlds = new WorldPlatform();
        var session = await worlds.AttachAsync(world);
        // The feed runner works from the bags and the signals on each tick.
        var feed = new PetFeedRunner(worlds.Platform, session);
        // The first tick selects the pet, the target npc 50 line below, before any feeding.
        Assert.Equal("the pet is selected for the premium kibble", (await feed.TickAsync(None)).Reason);
        // The next tick gives the item in bag 2 slot 4.
        Assert.Equal("the hungry pet gets item 2663", (await feed.TickAsync(None)).Reason);
        // No signal after seq 1, so the pet is not hungry.
        Assert.Equal("the pet is not hungry", (await feed.TickAsync(None)).Reason);
        // A new signal, seq 2, makes the pet hungry again.
        world.Signals = JsonNode.Parse("""[{"seq":2,"kind":"announced","entityType":2,"entityId":50,"effect":5003,"state":0,"ageMs":100}]""");
        // This time the item in bag 1 slot 1 is given.
        Assert.Equal("the hungry pet gets item 2077", (await feed.TickAsync(None)).Reason);
        // Both fed items are gone, and the untouched stack of 2078 still holds 2.
        Assert.Equal((null, null, 2), (world.Item(2, 4), world.Item(1, 1), world.Item(1, 0)!.Quantity));

        long now = 0;
        // A loop with --pet-support only, stepped by the local clock.
        var loop = Loop(worlds.Platform, session, () => now, "--pet-support");
        async Task<string> Turn(long at)
        {
            now = at;
            return (await loop.TickAsync(None)).Single().Reason;
        }
        Assert.Equal("send the pet at the monster", await Turn(0));
        // At 100 ms the partner is sent at the same monster.
        Assert.Equal("send the partner at the monster", await Turn(100));
        // At 200 ms the partner is not sent twice.
        Assert.Equal("the partner already has this target", await Turn(200));
        // At 1600 ms the pet is sent again.
        Assert.Equal("send the pet at the monster", await Turn(1600));
        // One selection, then three attacks, as the world recorded them.
        Assert.Equal(["target npc 50", "attack pet 7", "attack partner 7", "attack pet 7"], world.Said);
    }

    [Fact]
    public async Task RestDrinksSitsBelowTheThresholdAndStandsWhenAttackedOrRestored()
    {
        var world = W("""{"character":{"id":1,"hp":{"current":20,"max":100}},"bags":[{"type":1,"items":[{"slot":0,"vnum":1012}]}]}""");
        await using var worlds = new WorldPlatform();
        var session = await worlds.AttachAsync(world);
        long now = 0;
        // Item 1012 is the only snack, a potion.
        var snacks = new Snacks(new Dictionary<int, SnackRestore> { [1012] = new(SnackKind.Potion, 500, 0) });
        // 20 HP against a 50 threshold; Fighting is fixed to false.
        var rest = new RestRunner(worlds.Platform, session, new RestOptions { HpBelow = 50, Snacks = snacks }, () => now) { Fighting = () => false };
        async Task<BehaviourTick> Tick(long at) { now = at; return await rest.TickAsync(None); }

        // The potion is used first, which empties bag 1.
        Assert.Equal(("use an item to recover", true), ((await Tick(0)).Reason, world.Bag(1)!.Items.Count == 0));
        Assert.Equal(("sit down to recover", true), ((await Tick(100)).Reason, world.Character.Sitting));
        // Seated, the runner pauses and reports sitting.
        Assert.Equal(("pause", true), ((await Tick(200)).Status, rest.Sitting));
        // A hit on character 1 from 100 ms ago makes it stand.
        world.Combat = JsonNode.Parse("""{"hits":[{"attackerId":7,"targetId":1,"lastAgeMs":100}]}""");
        Assert.Equal(("stand up: the character is attacked", false), ((await Tick(300)).Reason, world.Character.Sitting));
        world.Combat = null;
        // After standing the rest is paused.
        Assert.Equal("the rest is paused", (await Tick(400)).Reason);
        // By 11000 ms the pause has ended and it sits again.
        Assert.Equal("sit down to recover", (await Tick(11_000)).Reason);
        world.Character.Hp.Current = 100;
        // Full HP ends the rest and stands the character.
        Assert.Equal(("health and mana are restored", false), ((await Tick(11_100)).Reason, world.Character.Sitting));
    }

    [Fact]
    public async Task BagPurgeDropsLeftoversStoresMountsAndMovesPartnerCards()
    {
        // Item 2070 is made the only leftover to throw away.
        BagPurge.Leftovers = new HashSet<int> { 2070 };
        var world = W("""
            {"character":{"id":1},"bags":[{"type":0,"items":[{"slot":3,"vnum":4000}]},{"type":1,"items":[{"slot":2,"vnum":5000}]},
             {"type":2,"items":[{"slot":0,"vnum":2070,"quantity":1500}]},{"type":6,"slots":4,"items":[{"slot":0,"vnum":4001}]}]}
            """);
        await using var worlds = new WorldPlatform();
        long now = 0;
        // 4000 and 4001 count as cards, 5000 as a mount.
        var bags = new BagPurgeRunner(worlds.Platform, await worlds.AttachAsync(world), () => now, vnum => vnum is 4000 or 4001, vnum => vnum == 5000);
        // 1500 of item 2070 are held and 999 are thrown in one go, leaving 501.
        Assert.Equal("throw away 999 of item 2070", (await bags.TickAsync(None)).Reason);
        Assert.Equal("store mount 5000 in the mount inventory", (await bags.TickAsync(None)).Reason);
        Assert.Equal("move card 4000 to the specialist tab", (await bags.TickAsync(None)).Reason);
        // The stack is 501, the mount sits in bag 9 slot 0, and the card in bag 6 slot 1 beside
        // 4001 in slot 0.
        Assert.Equal((501, 5000, 4000), (world.Item(2, 0)!.Quantity, world.Item(9, 0)!.Vnum, world.Item(6, 1)!.Vnum));
        // Each move has been asked for, so the bags read as in order.
        Assert.Equal("the bags are in order", (await bags.TickAsync(None)).Reason);
        now = BagPurge.AskAgainMs;
        // Once AskAgainMs has passed the leftover is asked again, now the remaining 501.
        Assert.Equal("throw away 501 of item 2070", (await bags.TickAsync(None)).Reason);
    }

    [Fact]
    public async Task APlanRunsStepByStepWaitsForTheServerAndStopsWithTheRefusal()
    {
        var world = W("""
            {"character":{"id":1},"bags":[{"type":0,"items":[{"slot":2,"vnum":20,"equipType":3}]},{"type":1,"items":[{"slot":0,"vnum":1012,"quantity":5}]},
             {"type":8,"items":[{"slot":3,"vnum":2,"equipType":3}]}],"specialistWait":{"seq":4,"seconds":3,"ageMs":0}}
            """);
        await using var worlds = new WorldPlatform();
        var session = await worlds.AttachAsync(world);
        var context = await Context(worlds.Platform, session);
        // Wear gloves 20 from bag 0 slot 2, use item 1012 from bag 1 slot 0, then wear 21 from
        // slot 9, which holds nothing.
        var plan = new ActionPlan([new("wear", "Wear the frost gloves", 0, 2, 20, 0), new("use", "Drink", 1, 0, 1012, 600), new("wear", "Wear lost gloves", 0, 9, 21, 0)]);
        var run = await PlanRunner.RunAsync(worlds.Platform, session, context, plan, Instant, None);
        // Two steps went out before the third met no_item; gloves 20 are worn in bag 8 slot 3, and
        // the stack fell from 5 to 4.
        Assert.Equal((2, "no_item", 20, 4), (run.Sent.Count, run.Reason, world.Item(8, 3)!.Vnum, world.Item(1, 0)!.Quantity));
        // Stopped is the very third step object.
        Assert.Same(plan.Steps[2], run.Stopped);
        // A still-wanted check answering false ends the run with NoLongerWanted.
        Assert.Equal(PlanRunner.NoLongerWanted, (await PlanRunner.RunAsync(worlds.Platform, session, context, plan, Instant, None, () => false)).Reason);

        // The switch-off waits for the server's answer, the switch-on for the wait it set to run out.
        var waits = new ActionPlan([new("spTransform", "Off", 0, 0, 901, 0, true), new("spTransform", "On", 0, 0, 901, 0, false, true)]);
        // The wait delegate answers the switch-off with a new specialist wait, seq 5 with 0
        // seconds, so both steps finish.
        run = await PlanRunner.RunAsync(worlds.Platform, session, context, waits, (_, _) =>
        {
            world.SpecialistWait = JsonNode.Parse("""{"seq":5,"seconds":0,"ageMs":0}""");
            return Task.CompletedTask;
        }, None);
        Assert.True(run.Completed);
        // A wait that never ends is logged as a timeout, and the plan goes on.
        world.SpecialistWait = JsonNode.Parse("""{"seq":6,"seconds":3,"ageMs":0}""");
        // Seq 6 with 3 seconds never changes under Instant, so the switch-on times out and the
        // plan still completes.
        Assert.True((await PlanRunner.RunAsync(worlds.Platform, session, context, new ActionPlan([waits.Steps[1]]), Instant, None)).Completed);
        // This process's server-wait log lines: the first was answered, the second timed out.
        var logged = TestSetup.LogLines("plan.server-wait").Select(line => line.GetProperty("fields"))
            .Where(fields => fields.GetProperty("ProcessId").GetInt32() == session.ProcessId).ToList();
        Assert.True(logged[0].GetProperty("Answered").GetBoolean());
        Assert.True(logged[1].GetProperty("Timeout").GetBoolean());

        // A second switch-off waits for its own answer, not the one the first got.
        var (said, late) = (world.Said.Count, 0);
        // Two rounds of off then on; the delegate counts lines sent since this run began.
        run = await PlanRunner.RunAsync(worlds.Platform, session, context, new ActionPlan([.. waits.Steps, .. waits.Steps]), (_, _) =>
        {
            // After one line it answers at once with seq 6 + 2 / 2 = 7; after three lines only on
            // the third wait, with 6 + 4 / 2 = 8, so the second switch-off must ignore seq 7 and
            // keep waiting.
            var sent = world.Said.Count - said;
            if (sent == 1 || sent == 3 && ++late == 3)
                world.SpecialistWait = JsonNode.Parse($$$"""{"seq":{{{6 + (sent + 1) / 2}}},"seconds":0,"ageMs":0}""");
            return Task.CompletedTask;
        }, None);
        // late reached 3, so the second switch-off waited three times for its own answer.
        Assert.Equal((true, 3), (run.Completed, late));
    }

    [Fact]
    public async Task AutoUseUsesTheRulesItemWhenAVitalIsLowOrAnEffectRanOutNotWithinItsCooldown()
    {
        var world = W("""
            {"character":{"id":1,"hp":{"current":30,"max":100}},"bags":[{"type":1,"items":[{"slot":0,"vnum":1012,"quantity":5}]},{"type":2,"items":[{"slot":1,"vnum":2024,"quantity":5}]}],
             "effects":{"effects":[{"card":77,"source":"bf","level":1,"durationTenths":100,"remainingMs":0}],"skipped":0}}
            """);
        await using var worlds = new WorldPlatform();
        long now = 0;
        // Rule one uses 1012 under 50% HP with a 1000 ms cooldown; rule two uses 2024 while effect
        // 77 is not active.
        var loop = Loop(worlds.Platform, await worlds.AttachAsync(world), () => now, "--auto-use", "hp:1012:50:1000", "--auto-use", "effect:2024:77");
        async Task<string> Turn(long at)
        {
            now = at;
            return (await loop.TickAsync(None)).Single().Reason;
        }
        // HP is 30 of 100, so the HP rule fires at 0.
        Assert.Equal("Hp below 50%: use item 1012", await Turn(0));
        Assert.Equal("effect 77 is not active: use item 2024", await Turn(500));
        // At 600 ms neither rule may fire yet.
        Assert.Equal("waiting for the cooldown", await Turn(600));
        // At 1000 ms the HP rule's 1000 ms cooldown from 0 is over.
        Assert.Equal("Hp below 50%: use item 1012", await Turn(1000));
        // Two uses of 1012 and one of 2024 leave 3 and 4 of the 5 each.
        Assert.Equal((3, 4), (world.Item(1, 0)!.Quantity, world.Item(2, 1)!.Quantity));

        // 100 is outside 1 to 99.
        Assert.Equal("A threshold is 1 to 99 percent.", Assert.Throws<ArgumentException>(() => RunCommand.Parse(["--agent-run", "1", "--auto-use", "hp:1012:100"])).Message);
        // 100 ms is below the 500 ms floor.
        Assert.Equal("A cooldown is 500 to 600000 ms.", Assert.Throws<ArgumentException>(() => new AutoUse([new AutoUseRule(AutoUseStat.Mp, 1012, 30, 100)])).Message);
    }

    [Fact]
    public async Task GoldMovesThroughATradeAndARefusedOfferCancelsBothWindows()
    {
        var (giver, taker) = (W("""{"character":{"id":1,"name":"Ann","gold":1000000}}"""), W("""{"character":{"id":2,"name":"Bob"}}"""));
        (giver.Near[2], taker.Near[1]) = (taker, giver);
        await using var worlds = new WorldPlatform();
        // Each side pairs a session with its character id and name.
        var (from, to) = (new TradeSide(await worlds.AttachAsync(giver), 1, "Ann"), new TradeSide(await worlds.AttachAsync(taker), 2, "Bob"));
        // Null means the trade went through.
        Assert.Null(await GoldTopUp.RunAsync(worlds.Platform, from, to, 200_000, Instant, None));
        // 200000 moved out of the 1000000.
        Assert.Equal((800_000L, 200_000L), (giver.Character.Gold, taker.Character.Gold));
        // The taker's only line is accepting the trade request.
        Assert.Equal(["accept req_exc"], taker.Said);

        // With an item offered as well, the giver's offer is refused with bad_amount.
        Assert.Equal("the giver's offer was refused: bad_amount",
            await GoldTopUp.RunAsync(worlds.Platform, from, to, 1000, Instant, None, new TradeItem(1, 5, 1012, 3)));
        // Both windows end closed and the giver's gold is unchanged.
        Assert.Equal((false, 0, false, 0, 800_000L), (giver.Exchange!.Open, giver.Exchange.Closed, taker.Exchange!.Open, taker.Exchange.Closed, giver.Character.Gold));
        // The giver holds 800000, and 760000 together with its reserve is more than that allows.
        Assert.Equal("the giver does not hold 760000 gold and its own reserve", await GoldTopUp.RunAsync(worlds.Platform, from, to, 760_000, Instant, None));
    }

    [Fact]
    public async Task ResistanceWearsThePairAgainstTheFightsElementAndPutsTheUsualPairBack()
    {
        // Names from the made-up game, so the gear elements and the toad's attribute are known.
        var names = MadeUpNames();
        var world = W("""
            {"character":{"id":1,"x":10,"y":10},"bags":[{"type":0,"items":[{"slot":0,"vnum":20,"equipType":3},{"slot":1,"vnum":21,"equipType":4}]},
             {"type":8,"items":[{"slot":3,"vnum":2,"equipType":3},{"slot":4,"vnum":22,"equipType":4}]}],"maps":{"1":{"monsters":[{"id":7,"vnum":100,"x":12,"y":10}]}}}
            """);
        await using var worlds = new WorldPlatform();
        var session = await worlds.AttachAsync(world);
        // As a run with --resistance, or the combat mode with the setting on, starts it.
        long now = 0;
        var loop = BehaviourFactory.Create(worlds.Platform, session, RunCommand.Parse(["--agent-run", "1", "--resistance", "--confirm-send"]),
            () => now, null, new QuestInputs(names));
        // Sets the time, takes the turn's last tick and checks its send was not refused.
        async Task<string> Step(long at)
        {
            now = at;
            var tick = (await loop.TickAsync(None))[^1];
            Assert.NotEqual(false, tick.Sent);
            return tick.Reason;
        }
        // The vnums worn in bag 8, by slot.
        int[] Worn() => [.. world.Bag(8)!.Items.OrderBy(item => item.Slot).Select(item => item.Vnum)];

        // Two wear ticks 600 ms apart, one for each item of the pair.
        Assert.Equal("wear the pair that resists the fight", await Step(0));
        Assert.Equal("wear the pair that resists the fight", await Step(600));
        Assert.Equal("the worn pair fits the fight", await Step(1200));
        // The frost pair 20 and 21 is now worn.
        Assert.Equal([20, 21], Worn());
        // With the monsters gone, the fight is over.
        world.Scene.Monsters.Clear();
        // At 5000 ms the resisting pair stays on.
        Assert.Equal("the fight may go on", await Step(5000));
        // By 20000 ms the usual pair goes back, again over two ticks.
        Assert.Equal("wear the usual pair again", await Step(20_000));
        Assert.Equal("wear the usual pair again", await Step(20_600));
        Assert.Equal("no fight", await Step(21_200));
        // The usual pair 2 and 22 is worn again.
        Assert.Equal([2, 22], Worn());
    }

    [Fact]
    public async Task SpecialistCardsAreChosenAndWornAndThePartnersIsFollowed()
    {
        var world = W("""
            {"character":{"id":1},"pet":{"id":50,"vnum":1},"partner":{"id":51,"transformed":true},
             "bags":[{"type":0,"items":[{"slot":5,"vnum":903,"equipType":12,"upgrade":7}]},{"type":6,"items":[{"slot":0,"vnum":905,"equipType":12,"upgrade":15}]},
              {"type":8,"items":[{"slot":12,"vnum":901,"equipType":12,"upgrade":2}]}]}
            """);
        await using var worlds = new WorldPlatform();
        var session = await worlds.AttachAsync(world);
        var character = await worlds.Platform.GetAgentCharacterAsync(session, None);
        // Reads the specialist cards from the character's bags.
        var inventory = SpInventory.From(character.Inventory.Value!);
        // Fire monsters: the water card's element bonus beats the worn card, and the unworn fire mage comes last.
        var card = SpChooser.ChooseCard(inventory, [1, 1, 3], vnum => vnum == 903 ? 2 : 0)!;
        Assert.Equal((903, SpPlace.Equipment, 5), (card.VNum, card.Place, card.Slot));
        // ForEvents with 4 also picks 903.
        Assert.Equal(903, SpChooser.ForEvents(inventory, 4)!.VNum);

        // Three steps, since a card is worn: switch it off, wear 903, switch 903 on.
        var plan = SpWorkflow.Plan(character.Inventory.Value!, 903, true, null, GameNames.Empty, card);
        Assert.Equal(["Switch the worn card off", "Wear card 903", "Switch card 903 on"], plan.Steps.Select(step => step.Text));
        // The delay answers each switch with a zero-second wait so the plan does not stall.
        var run = await PlanRunner.RunAsync(worlds.Platform, session, await Context(worlds.Platform, session), plan, (_, _) =>
        {
            world.SpecialistWait = JsonNode.Parse("""{"seq":1,"seconds":0,"ageMs":0}""");
            return Task.CompletedTask;
        }, None);
        Assert.True(run.Completed);
        // 903 is worn in bag 8 slot 12, and 901 went back to equipment slot 5.
        Assert.Equal((903, 901), (world.Item(8, 12)!.Vnum, world.Item(0, 5)!.Vnum));
        // Two transforms: off with 901, then on with 903.
        Assert.Equal(["spTransform 901", "spTransform 903"], world.Said);

        // A transformed partner needs nothing more.
        Assert.Equal(PartnerNext.Done, SpWorkflow.BeforePartner(character.Pet!));
        world.Partner!.Transformed = null;
        // An untransformed partner gives null before.
        Assert.Null(SpWorkflow.BeforePartner((await worlds.Platform.GetAgentCharacterAsync(session, None)).Pet!));
        // After a failed partner step, wrong_state ends, unknown_target waits for the next wear,
        // and rate_limited retries.
        Assert.Equal([PartnerNext.Done, PartnerNext.WithNextWear, PartnerNext.Retry],
            [SpWorkflow.AfterPartner(false, "wrong_state"), SpWorkflow.AfterPartner(false, "unknown_target"), SpWorkflow.AfterPartner(false, "rate_limited")]);
    }

    [Fact]
    public void TheSupportReportZipsTheNewestLogsWithNamesAndSecretsCleanedOut()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "loader-20260101.log"),
            """{"characterName":"Amber","mapName":"Meadow"} Amber wrote ann@example.org from 10.1.2.3 with abcdef0123456789abcdef0123456789XYZ""");
        // One setting of each kind, and Amber as a name to remove.
        var zip = SupportReport.Write(folder, ["Player amber"],
            [("combat.restWhenLow", SettingKind.Toggle, true), ("alerts.webhook", SettingKind.Text, "https://hooks"), ("vault.password", SettingKind.Secret, "pw")],
            ["Amber"], new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero));
        // The zip name comes from the time passed in.
        Assert.EndsWith("support-20260102-030405.zip", zip);
        using var archive = ZipFile.OpenRead(zip);
        string Read(string name) => new StreamReader(archive.GetEntry(name)!.Open()).ReadToEnd();
        // Lowercase amber is removed too.
        Assert.Equal("Player [removed]\n", Read("about.txt"));
        // The names, the contact text, the numeric address and the long token become [removed];
        // the map name stays.
        Assert.Equal("""{"characterName":"[removed]","mapName":"Meadow"} [removed] wrote [removed] from [removed] with [removed]""" + "\n", Read("loader-20260101.log"));
        // Settings are written sorted by key: the toggle kept, the text shown as [text], the
        // secret left out.
        Assert.Equal("{\n  \"alerts.webhook\": \"[text]\",\n  \"combat.restWhenLow\": true\n}\n", Read("settings.json").ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task ChipsAndGearReadingsComeFromTheSnapshot()
    {
        var names = MadeUpNames();
        var world = W("""
            {"character":{"id":1},"bags":[{"type":8,"items":[{"slot":11,"vnum":4321,"equipType":11},{"slot":3,"vnum":2,"equipType":3}]}],
             "effects":{"effects":[{"card":500,"source":"bf","level":3,"durationTenths":3000,"remainingMs":90000},{"card":501,"source":"vb","level":0,"durationTenths":0,"remainingMs":0}],"skipped":0}}
            """);
        await using var worlds = new WorldPlatform();
        var session = await worlds.AttachAsync(world);
        var character = await worlds.Platform.GetAgentCharacterAsync(session, None);
        var bags = character.Inventory.Value!;
        // The pendant in slot 11 is the only amulet chip, named from the game data.
        var amulet = Assert.Single(WornAmulet.Chips(bags, names));
        Assert.Equal(("Wolf Pendant", true), (amulet.Text, amulet.IsAmulet));
        // Effect 500, with 90000 ms left, shows as 1m when 30000 is passed; 501, absent from the
        // data, shows as #501.
        var chips = ActiveEffectChips.From(character.Effects.Value!, 30_000, names);
        Assert.Equal(["Strength Up 1m", "#501"], chips.Select(chip => chip.Text));

        // Readings for this process and character 1.
        var readings = GearReadings.Of(session.ProcessId, 1);
        // The first unread worn item is the gloves in bag 8.
        var (bag, gloves) = readings.NextUnread(bags, names)!.Value;
        Assert.Equal((8, 2), (bag, gloves.VNum));
        var table = names.Gear(2)!.Resistance;
        // The first shown values give no resistances against the gloves' table, the second below
        // do.
        Assert.Null(GearReadings.Resistances(new ItemInfoShown(3, [0, 0, 0, 0, 0, 5, 5, 0, 3]), table));
        readings.Store(8, gloves, GearReadings.Resistances(new ItemInfoShown(3, [0, 0, 0, 0, 0, 12, 5, 0, 3]), table), 3);
        // Once stored the gloves read fire 12, and nothing is left unread.
        Assert.Equal((12, null), (readings.For(8, gloves)!.Fire, readings.NextUnread(bags, names)));
        // Only the gloves were read, so the pair has gloves and no boots.
        var (pairGloves, pairBoots) = GearReadings.PairFor(readings.Sheet(), 1);
        Assert.Equal((2, null), (pairGloves!.VNum, pairBoots));
    }
}
