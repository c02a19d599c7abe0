/*
 * Unit checks on the decision pieces the runners rest on: argument and party-plan parsing, the
 * ranked behaviour loop, rest and snack choices, the bag pickers, the group book and pet support.
 * Each test builds its inputs by hand and calls the deciders directly. Time is passed as plain
 * millisecond numbers, so cooldowns, pauses and freshness windows are stepped without a clock. The
 * only shared pieces are a fixed action context and a vital-field builder, so no test depends on
 * another's state.
 */
using SolnoRio.Loader.Core;
using Xunit;

namespace SolnoRio.Loader.Tests;

/// <summary>The rules and branches the runners' decisions rest on.</summary>
public class RunnerRuleTests
{
    /// <summary>
    /// One fixed action context handed to every decision call below, so each decision sees the same
    /// ids.
    /// </summary>
    static readonly ActionContext Here = new(1, 1, 1);

    /// <summary>
    /// Builds a valid vital field; max defaults to 100, so current reads directly as a percentage,
    /// e.g. Vital(20) is 20 of 100.
    /// </summary>
    static VitalField Vital(int current, int max = 100) => new(FieldValidity.Valid, new Vital(current, max));

    [Fact]
    public void TheRunCommandAndThePartyPlanRefuseWhatTheyCannotRun()
    {
        // Ann's member args become a run command for process 42: --rest 40,30 parses to (40, 30),
        // bags and group are on, pet food is off, and ConfirmSend is true even though the args
        // never name --confirm-send.
        var command = PartyPlan.CommandFor(new PartyMember("Ann", null, false, ["--rest", "40,30", "--bags", "--group"]), 42);
        Assert.Equal((42, true, (40, 30), true, true, false), (command.ProcessId, command.ConfirmSend, command.Rest, command.Bags, command.Group, command.PetFood));
        // Each bad argument list must throw ArgumentException with exactly this text: no
        // --agent-run, a repeated one, a flag missing its value, a negative pid, an HP of 100
        // where 99 is the top, and an auto-use rule whose first part is not hp, mp or effect.
        foreach (var (args, message) in new (string[], string)[]
        {
            (["--bags"], "--agent-run <pid> names the game client's process."),
            (["--agent-run", "7", "--agent-run", "8"], "--agent-run is given once."),
            (["--agent-run", "7", "--seconds"], "--seconds needs a value."),
            (["--agent-run", "-7"], "A process id is a number from 1 to 2147483647, not \"-7\"."),
            (["--agent-run", "7", "--rest", "100,0"], "--rest's HP is a number from 0 to 99, not \"100\"."),
            (["--agent-run", "7", "--auto-use", "sp:1:2"], "--auto-use takes <hp|mp|effect>:<item>:<threshold>[:<cooldown ms>]."),
        })
            Assert.Equal(message, Assert.Throws<ArgumentException>(() => RunCommand.Parse(args)).Message);

        // One temp file is rewritten for each bad plan, so the three reads below meet the schema
        // check, the duplicate check and the size limit in turn.
        var file = Path.GetTempFileName();
        File.WriteAllText(file, """{"schemaVersion":"solnorio.party-plan/v0","seconds":1,"members":[]}""");
        Assert.Equal("A party plan says \"schemaVersion\": \"solnorio.party-plan/v1\".", Assert.Throws<InvalidDataException>(() => PartyPlan.Read(file)).Message);
        // The two members differ only in letter case, and the read still counts them as the same
        // account.
        File.WriteAllText(file, """{"schemaVersion":"solnorio.party-plan/v1","seconds":1,"members":[{"character":"Ann"},{"character":"ANN"}]}""");
        Assert.Equal("An account appears twice.", Assert.Throws<InvalidDataException>(() => PartyPlan.Read(file)).Message);
        // One byte over MaxBytes, made only of spaces: the size message comes back rather than a
        // JSON error.
        File.WriteAllText(file, new string(' ', PartyPlan.MaxBytes + 1));
        Assert.Equal("A party plan is at most 16384 bytes.", Assert.Throws<InvalidDataException>(() => PartyPlan.Read(file)).Message);
    }

    [Fact]
    public async Task ALoopTicksByRankUntilOneActsOrKeepsTheTurnAndAMembersRunCountsItsSentActs()
    {
        // Makes a step that always returns one tick whose source and reason are the given name;
        // hold lets a wait keep the turn, and sent is passed through for the run count.
        BehaviourStep Step(string source, string status, bool hold = false, bool? sent = null)
            => _ => Task.FromResult(new BehaviourTick(source, status, source, sent) { Hold = hold });
        // Runs one tick of a fresh loop over the given ranked steps and returns the sources of the
        // ticks it produced, in order.
        async Task<string[]> Turn(params (BehaviourRank, BehaviourStep)[] steps)
            => [.. (await new BehaviourLoop(steps).TickAsync(CancellationToken.None)).Select(tick => tick.Source)];

        // The steps are listed out of rank order, yet the result runs Specialist, then Fight, then
        // Mode, stops at the first act, and never reaches the second Mode step.
        Assert.Equal(["sp", "fight", "mode"], await Turn((BehaviourRank.Mode, Step("mode", "act")), (BehaviourRank.Fight, Step("fight", "wait")),
            (BehaviourRank.Specialist, Step("sp", "wait")), (BehaviourRank.Mode, Step("later", "act"))));
        // A pause status ends the turn too, so the Mode step behind it never runs.
        Assert.Equal(["rest"], await Turn((BehaviourRank.Fight, Step("rest", "pause")), (BehaviourRank.Mode, Step("mode", "act"))));
        // A wait tick with Hold set keeps the turn the same way.
        Assert.Equal(["rest"], await Turn((BehaviourRank.Fight, Step("rest", "wait", hold: true)), (BehaviourRank.Mode, Step("mode", "act"))));

        // Three turns are queued: a sent act, an unsent act, then a stop, each dequeued by the
        // first Mode step in turn.
        var turns = new Queue<BehaviourStep>([Step("a", "act", sent: true), Step("b", "act", sent: false), Step("c", "stop")]);
        var events = new List<PartyEvent>();
        var result = await PartyRunner.RunMemberAsync("Ann", new BehaviourLoop([(BehaviourRank.Mode, ct => turns.Dequeue()(ct)), (BehaviourRank.Mode, Step("idle", "wait"))]),
            events.Add, () => true, () => Task.CompletedTask, CancellationToken.None);
        // Only the act marked sent counts, so the count is 1 of the 2 acts; the end text is built
        // from the stopping tick, whose source and reason are both c.
        Assert.Equal(new PartyResult("Ann", 1, "c: c"), result);
        // Every tick is passed to the event sink, the unsent act and the stop included, and the
        // idle step never appears.
        Assert.Equal(["a", "b", "c"], events.Select(happened => happened.Tick.Source));
    }

    [Fact]
    public void RestSitsOnlyWhenLowAndFreeAndGivesUpOnALongOrUnseenSit()
    {
        // HP under 50 calls for rest, and a sit that lasts past 60000 ms is given up.
        var options = new RestOptions { HpBelow = 50, MpBelow = 0, MaxSitMs = 60_000 };
        var scene = new SceneContent([], [], [], []);
        // Wraps Rest.Decide with fixed options and scene, 20 HP by default and an MP field of 0 of
        // 0; each case changes only memory, time, staying, the sitting state the game shows and
        // the mates' values.
        RestDecision Decide(RestMemory memory, long now, int hp = 20, bool staying = false, bool? sitting = null, IReadOnlyList<int>? mates = null)
            => Rest.Decide(options, Vital(hp), Vital(0, 0), scene, new Position(1, 1), Here, memory, now, null, false, staying, sitting, mates);

        // A current HP of 0 does not count as low, even under the 50 threshold.
        Assert.False(Rest.IsLow(options, Vital(0), Vital(0)));
        // With default rest options, HP and MP of 1 are not low.
        Assert.False(Rest.IsLow(new RestOptions(), Vital(1), Vital(1)));
        // Staying for drops is answered first, ahead of the low HP.
        Assert.Equal("drops wait to be picked up", Decide(new RestMemory(), 0, staying: true).Decision.Reason);
        // At 5 ms the pause set until 10 ms still holds.
        Assert.Equal("the rest is paused", Decide(new RestMemory { PausedUntilMs = 10 }, 5).Decision.Reason);
        // A memory already sitting since 0 ms; the calls below change it in place.
        var sat = new RestMemory { Sitting = true, SatAtMs = 0, LastProbeAtMs = 0 };
        // With a mate at 50 the reason is to sit the mates down; without mates the decision still
        // holds the turn.
        Assert.Equal(("sit the mates down too", true), (Decide(sat, 1000, mates: [50]).Decision.Reason, Decide(sat, 1000).Hold));
        // At 3000 ms the game shows the character standing, so it sits again.
        Assert.Equal("sit down again: the game shows the character standing", Decide(sat, 3000, sitting: false).Decision.Reason);
        // Once MaxSitsUnseen unseen sits are counted, one more gives up and pauses for
        // GiveUpPauseMs.
        sat.SitsUnseen = Rest.MaxSitsUnseen;
        Assert.Equal(("the game does not show the character sitting", Rest.GiveUpPauseMs), (Decide(sat, 3000, sitting: false).Decision.Reason, Decide(sat, 3000, sitting: false).PauseAfterMs));
        // Seeing the character sit resets the unseen count, which the next assert checks.
        Decide(sat, 3000, sitting: true);
        Assert.Equal(0, sat.SitsUnseen);
        // 60001 ms is 1 ms past MaxSitMs from the sit at 0, so the decision stands the character
        // up.
        var stand = Decide(sat, 60_001);
        Assert.Equal(("the rest took too long", "stand"), (stand.Decision.Reason, stand.Decision.Request!.Fields["posture"]));

        // Item 1 is food and item 2 a potion, each with one non-zero restore; the bags hold one of
        // each.
        var snacks = new Snacks(new Dictionary<int, SnackRestore> { [1] = new(SnackKind.Food, 100, 0), [2] = new(SnackKind.Potion, 0, 100) });
        IReadOnlyList<BagContent> bags = [new BagContent(2, 8, [new ItemEntry(0, 2, 1, null, null, null, null, 0)]), new BagContent(1, 8, [new ItemEntry(3, 1, 1, null, null, null, null, 0)])];
        var (hp, mp) = (new Vital(10, 100), new Vital(10, 100));
        // Only the boolean arguments change across these three calls, and they alone decide
        // between food (1), nothing and the potion (2).
        Assert.Equal(1, snacks.Choose(hp, mp, true, false, bags, false, false, 0)!.VNum);
        Assert.Null(snacks.Choose(hp, mp, true, false, bags, true, false, 0));
        Assert.Equal(2, snacks.Choose(hp, mp, false, false, bags, true, true, 0)!.VNum);
        // Refusing item 2 at 0 ms keeps it out, so one ms short of RefusedMs nothing is chosen.
        snacks.Refused(2, 0);
        Assert.Null(snacks.Choose(hp, mp, false, true, bags, false, false, Snacks.RefusedMs - 1));
    }

    [Fact]
    public void TheBagPickersWaitOutAnAskAndNeedARoomForTheMove()
    {
        // Bag 0 holds a card, bag 1 a mount, and bag 6 has its single slot taken.
        IReadOnlyList<BagContent> bags = [new BagContent(0, 8, [new ItemEntry(1, 4000, 1, null, null, null, null, 0)]), new BagContent(1, 8, [new ItemEntry(2, 5000, 1, null, null, null, null, 0)]),
            new BagContent(6, 1, [new ItemEntry(0, 4001, 1, null, null, null, null, 0)])];
        // The card has nowhere to go in the full bag 6, so no card move is picked.
        Assert.Null(BagPurge.NextCard(bags, vnum => vnum == 4000, (_, _) => null, 0));
        // With no earlier ask, the mount 5000 is picked and the second part of the result is 0.
        Assert.Equal((5000, 0), MountStore.Next(bags, vnum => vnum == 5000, (_, _) => null, 0) is ({ } mount, var keep) ? (mount.VNum, keep) : default);
        // An ask recorded at 0 blocks a new pick: one ms short of AskAgainMs gives null, exactly
        // AskAgainMs gives the mount again.
        Assert.Null(MountStore.Next(bags, vnum => vnum == 5000, (_, _) => 0, BagPurge.AskAgainMs - 1));
        Assert.NotNull(MountStore.Next(bags, vnum => vnum == 5000, (_, _) => 0, BagPurge.AskAgainMs));
        // An added bag 9 with no room leaves the mount nowhere to go.
        Assert.Null(MountStore.Next([.. bags, new BagContent(9, 0, [])], vnum => vnum == 5000, (_, _) => null, 0));
    }

    [Fact]
    public void TheGroupBookReadsFreshPlacesOnly()
    {
        // StoryRank maps quest 10 to rank 5 and any other quest to itself.
        var book = new GroupBook { StoryRank = quest => quest == 10 ? 5 : quest };
        // Members 1 and 2 share the third argument 7, member 3 has 0, which InGroup below reads as
        // in and out of the group.
        book.Note(1, new GroupPlace(1, 1, 1, 8, false), 7, true, true, 0);
        book.Note(2, new GroupPlace(1, 5, 5, 10, false), 7, false, false, 0);
        book.Note(3, new GroupPlace(1, 9, 9, null, false), 0, false, false, 0);
        // Member 2 anchors on member 1's place at x 1 both ways; member 2 is in the group and
        // member 3 is not.
        Assert.Equal((1, 1, true, false), (book.BotAnchor(2, 0)!.Value.X, book.Anchor(2, 0)!.Value.X, book.InGroup(2), book.InGroup(3)));
        // Asked for member 1, whose own note is the one member 2 anchors to, both anchors are
        // null.
        Assert.Null(book.BotAnchor(1, 0));
        Assert.Null(book.Anchor(1, 0));
        // For member 1, member 2 is the most behind: its place, id 2 and rank 5, which StoryRank
        // gives for the 10 in that place.
        Assert.Equal((new GroupPlace(1, 5, 5, 10, false), 2, 5L), book.MostBehindOf(1, 0));
        // Member 2 has nobody behind it: member 1's place carries 8, above 5, and member 3's
        // carries none.
        Assert.Null(book.MostBehindOf(2, 0));
        // Member 3 at its own tile 9,9 is sent to member 2's place without holding.
        Assert.Equal(new GroupSpread(new GroupPlace(1, 5, 5, 10, false), false, 0), book.Stack(3, new HashSet<long> { 2, 3 }, 1, new Position(9, 9), 0, 0));
        // Member 2, already at its place, holds.
        Assert.True(book.Stack(2, new HashSet<long> { 2, 3 }, 1, new Position(5, 5), 0, 0).Hold);
        // One ms past FreshMs the notes from 0 are stale, so the anchor is gone.
        Assert.Null(book.BotAnchor(2, GroupBook.FreshMs + 1));
    }

    [Fact]
    public void PetSupportCastsAReadySkillOnceEvenWithThePetOutOfSightAndHuntsTheNearest()
    {
        // Every pet offers skill 9; the other two lambdas give 3 and 2000 for any skill, and 2000
        // matches the gap between the two casts below.
        var options = new PetSupportOptions(Skills: new MateSkills(_ => [9], skill => 3, _ => 2000));
        // The expected cast goes to 13,10, passing over the nearer monster at 12,10 whose last
        // value is 0.
        var scene = new SceneContent([new NearbyMonster(7, 100, 20, 20, 50), new NearbyMonster(8, 100, 12, 10, 0), new NearbyMonster(9, 100, 13, 10, 90)], [], [], []);
        var pet = new PetContent(true, 50, 317, 100, 5, false, false, "Pip", null, null);
        var memory = new PetMemory();
        // At 0 ms the ready skill is cast at 13,10.
        var cast = PetSupport.Decide(options, new HuntOptions(), scene, pet, Here, new Position(10, 10), memory, 0);
        Assert.Equal(("petSkill", 13, 10), (cast.Request!.Action, cast.Request.Fields["x"], cast.Request.Fields["y"]));
        // At 1000 ms the pet is sent at the monster instead.
        Assert.Equal("send the pet at the monster", PetSupport.Decide(options, new HuntOptions(), scene, pet, Here, new Position(10, 10), memory, 1000).Reason);
        // At 1100 ms the same target is not sent again.
        Assert.Equal("the pet already has this target", PetSupport.Decide(options, new HuntOptions(), scene, pet, Here, new Position(10, 10), memory, 1100).Reason);
        // At 2000 ms, 2000 ms after the first cast, the skill goes again.
        Assert.Equal("the pet's skill 9 at 13,10", PetSupport.Decide(options, new HuntOptions(), scene, pet, Here, new Position(10, 10), memory, 2000).Reason);
        // With HuntOptions(2) this scene gives no hunt target.
        Assert.Null(HuntEngine.TargetMonster(new HuntOptions(2), scene, new Position(10, 10)));
        // A 400 ms interval is refused when the options are checked, 500 ms being the floor.
        Assert.Equal("The pet cannot be told more often than every 500 ms.", Assert.Throws<ArgumentException>(() => new PetSupportOptions(400).Checked()).Message);
    }
}
