/*
 * Checks that each AgentActRequest factory turns its arguments into the expected act frame, and
 * that bad arguments throw before anything reaches a platform. A shared ActionContext feeds every
 * case. The Wire helper cuts each frame down to its action and body fields so cases can be
 * compared as short strings. A recording platform shows that a plan run with an invalid context
 * sends nothing, and that the same plan with a valid context sends exactly one act. Boundary
 * values on both sides of each limit pin the accepted ranges.
 */
using System.Text.Json;
using SolnoRio.Loader.Core;
using Xunit;

namespace SolnoRio.Loader.Tests;

public class AgentActRequestTests
{
    /// <summary>
    /// Character 11, map 1, scene epoch 5, as the full frame at the top of the first fact shows.
    /// Every factory must keep this exact instance, which Assert.Same checks.
    /// </summary>
    static readonly ActionContext Context = new(11, 1, 5);

    /// <summary>The action and the fields of the frame, its header left out.</summary>
    static string Wire(AgentActRequest request) => request.Action + " " + JsonSerializer.Serialize(
        request.ToFrame("1").Where(field => field.Key is not ("schemaVersion" or "type" or "action" or "context")).ToDictionary());

    /// <summary>Answers every act as sent and keeps it; nothing else is asked of it here.</summary>
    sealed class RecordingPlatform : IPlatformServices
    {
        /// <summary>
        /// Each request passed to ActAsync, in call order, so a test can assert what was sent, or
        /// that nothing was.
        /// </summary>
        public List<AgentActRequest> Acts { get; } = [];
        public string PlatformName => "test";
        /// <summary>
        /// Every member except ActAsync throws, so a plan run that reaches for state, scenes or
        /// topics fails the test rather than passing quietly.
        /// </summary>
        public bool AgentImageMapped(int processId) => throw new NotSupportedException();
        public string? AgentUnloadStep(int processId) => throw new NotSupportedException();
        public Task<AgentSnapshot> GetAgentStateAsync(AgentSession session, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<CharacterSnapshot> GetAgentCharacterAsync(AgentSession session, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<SceneSnapshot> GetAgentSceneAsync(AgentSession session, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<ReceiveSnapshot> ReceiveAsync(AgentSession session, string topic, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<AgentActResult> ActAsync(AgentSession session, AgentActRequest request, CancellationToken cancellationToken)
        {
            Acts.Add(request);
            // Reports every act as sent with no refusal reason, so the plan runner never sees a
            // failure from this platform.
            return Task.FromResult(new AgentActResult(true, null));
        }
    }

    [Fact]
    public void EachFactoryTheRunnersCallGivesItsFrame()
    {
        // The only case compared with its header: ToFrame's argument becomes schemaVersion, and
        // the header fields come before the body. x = 2048 is the largest cell accepted, and 2049
        // is refused in the next fact.
        Assert.Equal("""{"schemaVersion":"2","type":"act","action":"walk","context":{"characterId":11,"mapId":1,"sceneEpoch":5},"x":2048,"y":0}""",
            JsonSerializer.Serialize(AgentActRequest.Walk(Context, 2048, 0).ToFrame("2")));

        (AgentActRequest Request, string Wire)[] cases =
        [
            (AgentActRequest.PetWalk(Context, 1, 2), """petWalk {"x":1,"y":2}"""),
            (AgentActRequest.PetWalk(Context, 1, 2, partner: true), """petWalk {"x":1,"y":2,"mate":"partner"}"""),
            (AgentActRequest.MinigameStart(Context), "minigameStart {}"),
            (AgentActRequest.MinigamePlay(Context, false), """minigamePlay {"input":"release"}"""),
            (AgentActRequest.MinigameButton(Context, "claim", 3), """minigameButton {"button":"claim","level":3}"""),
            (AgentActRequest.CastOnMonster(Context, 5, 77), """cast {"castId":5,"target":"monster","targetId":77}"""),
            (AgentActRequest.Pickup(Context, 9), """pickup {"dropId":9}"""),
            (AgentActRequest.Use(Context, 1, 4, 2024, 2), """use {"bag":1,"slot":4,"vnum":2024,"emptyWornSlot":2}"""),
            (AgentActRequest.UseOnPet(Context, 2, 3, 2158), """use {"bag":2,"slot":3,"vnum":2158,"onPet":true}"""),
            (AgentActRequest.WearOnPartner(Context, 4, 100, 2), """wear {"slot":4,"vnum":100,"mate":2}"""),
            (AgentActRequest.Wear(Context, 4, 100), """wear {"slot":4,"vnum":100}"""),
            (AgentActRequest.Remove(Context, 3, 100), """remove {"slot":3,"vnum":100}"""),
            (AgentActRequest.SpTransform(Context, 901), """spTransform {"vnum":901}"""),
            (AgentActRequest.Rest(Context, false), """rest {"posture":"stand"}"""),
            (AgentActRequest.RestAlone(Context), """rest {"posture":"sit","with":"self"}"""),
            (AgentActRequest.RestMates(Context), """rest {"posture":"sit","with":"mates"}"""),
            (AgentActRequest.ItemDrop(Context, 2, 1, 1012, 999), """itemDrop {"bag":2,"slot":1,"vnum":1012,"amount":999}"""),
            (AgentActRequest.BagMove(Context, 9, 1, 5, 1, 2), """bagMove {"bag":9,"slot":1,"vnum":5,"toBag":1,"toSlot":2}"""),
            (AgentActRequest.DialogAnswer(Context, false, uint.MaxValue), """dialogAnswer {"answer":"deny","dialogSequence":4294967295}"""),
            (AgentActRequest.Portal(Context), "portal {}"),
            (AgentActRequest.TimeSpaceEnter(Context, true), """timeSpaceEnter {"confirm":true}"""),
            (AgentActRequest.TimeSpaceClaim(Context), "timeSpaceClaim {}"),
            (AgentActRequest.TimeSpaceLeave(Context), "timeSpaceLeave {}"),
            (AgentActRequest.Target(Context, "npc", 8), """target {"target":"npc","targetId":8}"""),
            (AgentActRequest.PetSkill(Context, 1, "monster", 77, new Position(3, 4)), """petSkill {"skill":1,"target":"monster","targetId":77,"x":3,"y":4}"""),
            (AgentActRequest.MateAttack(Context, true, 77), """mateAttack {"mate":"partner","targetId":77}"""),
            (AgentActRequest.PartnerSkill(Context, 2, new Position(5, 6)), """partnerSkill {"skill":2,"x":5,"y":6}"""),
            (AgentActRequest.PartnerSkillOn(Context, 2, 77), """partnerSkill {"skill":2,"targetId":77}"""),
            (AgentActRequest.EventRegister(Context, 12), """eventRegister {"dialogSequence":12}"""),
            (AgentActRequest.NpcRequest(Context, 453), """npcRequest {"npcId":453}"""),
            (AgentActRequest.NpcRun(Context, 150, 0, 2, 453), """npcRun {"runType":150,"runSubtype":0,"entityKind":2,"entityId":453}"""),
            (AgentActRequest.ItemInfo(Context, true, 17), """itemInfo {"worn":true,"slot":17}"""),
            (AgentActRequest.ExchangeRequest(Context, 5), """exchangeRequest {"playerId":5}"""),
            (AgentActRequest.ExchangeOffer(Context, 5, 100), """exchangeOffer {"playerId":5,"gold":100}"""),
            (AgentActRequest.ExchangeOffer(Context, 5, 0, 1, 2, 1012, 3), """exchangeOffer {"playerId":5,"gold":0,"bag":1,"slot":2,"vnum":1012,"amount":3}"""),
            (AgentActRequest.ExchangeConfirm(Context, 5, 100), """exchangeConfirm {"playerId":5,"partnerGold":100}"""),
            (AgentActRequest.ExchangeCancel(Context, 5), """exchangeCancel {"playerId":5}"""),
        ];
        // Optional arguments left at their defaults are left out of the body, so PetWalk without
        // partner has no "mate" field. Several factories share one action: UseOnPet with use,
        // WearOnPartner with wear, and PartnerSkillOn with partnerSkill.
        foreach (var (request, wire) in cases)
        {
            Assert.Equal(wire, Wire(request));
            // Factories must pass the caller's context through unchanged rather than copying it.
            Assert.Same(Context, request.Context);
        }
    }

    [Fact]
    public async Task ABadArgumentIsRefusedBeforeAnythingIsSent()
    {
        var error = Assert.Throws<ArgumentOutOfRangeException>(() => AgentActRequest.Walk(Context, 2049, 0));
        // The exception names the parameter and carries the rejected value, boxed as an int.
        Assert.Equal(("x", (object?)2049), (error.ParamName, error.ActualValue));

        // A preset run over a context with no character stops at its first step, with nothing sent.
        var platform = new RecordingPlatform();
        // This one step becomes a wear of slot 4, vnum 100, as the final assertion of this fact
        // shows.
        var plan = new ActionPlan([new PlanStep("wear", "Wear the gloves", 0, 4, 100, 0)]);
        // A character id of 0 makes the factory throw inside the runner, so the exception reaches
        // the caller and ActAsync is never called.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => PlanRunner.RunAsync(
            platform, new AgentSession(1), Context with { CharacterId = 0 }, plan, (_, _) => Task.CompletedTask, CancellationToken.None));
        Assert.Empty(platform.Acts);

        // The same plan with the valid context completes and records exactly one act, which shows
        // the earlier failure came only from the context.
        var run = await PlanRunner.RunAsync(platform, new AgentSession(1), Context, plan, (_, _) => Task.CompletedTask, CancellationToken.None);
        Assert.True(run.Completed);
        Assert.Equal("""wear {"slot":4,"vnum":100}""", Wire(Assert.Single(platform.Acts)));
    }

    [Fact]
    public void TheContextMustNameACharacterAMapAndAScene()
    {
        // A bad character id or map id is reported under its property name, while a bad scene
        // epoch is reported as "context".
        Assert.Equal("CharacterId", Assert.Throws<ArgumentOutOfRangeException>(() => AgentActRequest.Portal(Context with { CharacterId = 0 })).ParamName);
        Assert.Equal("MapId", Assert.Throws<ArgumentOutOfRangeException>(() => AgentActRequest.Portal(Context with { MapId = 100_001 })).ParamName);
        Assert.Equal("context", Assert.Throws<ArgumentOutOfRangeException>(() => AgentActRequest.Portal(Context with { SceneEpoch = 0 })).ParamName);
        // 9,007,199,254,740,992 is 2^53 and is refused; the line below accepts 2^53 − 1, together
        // with map id 100,000 and character id int.MaxValue, as the upper limits.
        Assert.Throws<ArgumentOutOfRangeException>(() => AgentActRequest.Portal(Context with { SceneEpoch = 9_007_199_254_740_992 }));
        Assert.Throws<ArgumentNullException>(() => AgentActRequest.Portal(null!));
        AgentActRequest.Portal(new ActionContext(int.MaxValue, 100_000, 9_007_199_254_740_991));
    }

    [Fact]
    public void CellsAndStacksStayWithinTheMapAndTheBag()
    {
        // Asserts the factory throws ArgumentOutOfRangeException and that it names the expected
        // parameter.
        void Refused(string name, Func<AgentActRequest> build) =>
            Assert.Equal(name, Assert.Throws<ArgumentOutOfRangeException>(build).ParamName);

        Refused("y", () => AgentActRequest.Walk(Context, 0, -1));
        // With both wrong, the pet walk names its coordinate first.
        Refused("x", () => AgentActRequest.PetWalk(Context with { MapId = 0 }, 2049, 0));
        Refused("x", () => AgentActRequest.CastOnMonsterCell(Context, 1, 77, 2049, 0));
        Refused("y", () => AgentActRequest.CastOnSelfAtCell(Context, 1, 0, 2049));
        Refused("y", () => AgentActRequest.PetSkill(Context, 1, "monster", 77, new Position(0, 2049)));
        Refused("x", () => AgentActRequest.PartnerSkill(Context, 1, new Position(-1, 0)));
        // Amount 1000 is refused, and the itemMove at the end of this fact accepts 999.
        Refused("amount", () => AgentActRequest.ItemMove(Context, 1, 0, 2024, 1000, 1));
        // Moving to slot 3 from slot 3 is refused under "toSlot".
        Refused("toSlot", () => AgentActRequest.ItemMove(Context, 1, 3, 2024, 5, 3));
        Refused("amount", () => AgentActRequest.ItemDrop(Context, 1, 0, 2024, 1000));
        Refused("slot", () => AgentActRequest.Use(Context, 1, 1024, 2024));
        // Worn slot 18 is refused, while slot 17 is accepted in the first fact.
        Refused("slot", () => AgentActRequest.ItemInfo(Context, true, 18));
        Assert.Equal("""cast {"castId":1,"target":"self","x":2048,"y":2048}""", Wire(AgentActRequest.CastOnSelfAtCell(Context, 1, 2048, 2048)));
        Assert.Equal("""itemMove {"bag":1,"slot":0,"vnum":2024,"amount":999,"toSlot":1}""", Wire(AgentActRequest.ItemMove(Context, 1, 0, 2024, 999, 1)));
    }

    [Fact]
    public void NamedChoicesOutsideTheirListAreRefused()
    {
        // Each entry is close to an accepted case in the first fact but changes one value.
        // Examples are bag 4 for a use, entity kind 3 rather than 2, an accepted dialog answer
        // with sequence 0, sequence uint.MaxValue + 1, gold 100,000,001, and bag 0 for a move or
        // an offer.
        Func<AgentActRequest>[] refused =
        [
            () => AgentActRequest.MinigameButton(Context, "press", 0),
            () => AgentActRequest.MinigameButton(Context, "claim", 0),
            () => AgentActRequest.MinigameButton(Context, "enter", 1),
            () => AgentActRequest.Target(Context, "self", 8),
            () => AgentActRequest.PetSkill(Context, 1, "ground", 8),
            () => AgentActRequest.Use(Context, 4, 0, 2024),
            () => AgentActRequest.Use(Context, 1, 0, 2024, 18),
            () => AgentActRequest.UseOnPet(Context, 9, 0, 2024),
            () => AgentActRequest.BagMove(Context, 0, 0, 100, 1, 0),
            () => AgentActRequest.NpcRun(Context, 150, 0, 3, 453),
            () => AgentActRequest.DialogAnswer(Context, true, 0),
            () => AgentActRequest.EventRegister(Context, uint.MaxValue + 1L),
            () => AgentActRequest.ExchangeOffer(Context, 5, 100_000_001),
            () => AgentActRequest.ExchangeOffer(Context, 5, 0, 0, 0, 100, 1),
            () => AgentActRequest.WearOnPartner(Context, 0, 100, 17),
        ];
        foreach (var build in refused)
            Assert.Throws<ArgumentOutOfRangeException>(build);
        // A bad character name is an argument error of its own kind.
        Assert.IsType<ArgumentException>(Assert.ThrowsAny<ArgumentException>(() => AgentActRequest.LoginStep(Context, "character", character: "bad name")));
    }
}
