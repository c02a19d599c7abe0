using System.Text.Json;
using System.Text.Json.Nodes;
using SolnoRio.Loader.Core;
using Xunit;

namespace SolnoRio.Loader.Tests;

public class CharacterSnapshotTests
{
    static string Five(string first) => $"[{first},{{\"current\":-1,\"maximum\":-1}},{{\"current\":-1,\"maximum\":-1}},{{\"current\":-1,\"maximum\":-1}},{{\"current\":-1,\"maximum\":-1}}]";

    static readonly string Frame = """
        {"type":"characterSnapshot","revision":7,"ageMs":200,"epochs":{"session":1,"character":2,"scene":3},
         "stats":{"validity":"valid","ageMs":10,"value":{"hp":{"current":50,"max":100},"mp":{"current":0,"max":1}}},
         "skills":{"validity":"valid","ageMs":10,"value":{"skills":[{"vnum":200,"castId":0,"range":1,"mpCost":0,"onCooldown":true,"targetMode":0,"targetSide":0,"zone":0}]}},
         "inventory":{"validity":"valid","ageMs":20,"value":{"bags":[
           {"type":0,"slots":48,"items":[{"slot":3,"vnum":1,"quantity":1,"upgrade":7,"rare":-2,"equipType":0}]},
           {"type":1,"slots":48,"items":[{"slot":0,"vnum":2024,"quantity":20,"equipType":0},{"slot":5,"vnum":1012,"quantity":3,"stone":1,"runes":2,"equipType":0}]}]}},
         "pet":{"validity":"valid","ageMs":30,"value":{"present":true,"id":900,"vnum":317,"hpPercent":80,"speed":12,"cantMove":false,"cantAttack":true,"name":"Rex","loyalty":1000,
           "partner":{"present":true,"id":901,"transformed":true}}},
         "group":{"validity":"unknown","ageMs":0},
         "fishing":{"validity":"stale","ageMs":5000,"value":{"level":3}},
         "effects":{"validity":"valid","ageMs":10,"value":{"effects":[{"card":40,"source":"bf","level":1,"durationTenths":600,"remainingMs":30000}],"skipped":0}},
         "quests":{"validity":"valid","ageMs":40,"value":{"quests":[{"slot":0,"quest":1500,"goal":1,"finished":false,"objectives":OBJECTIVES}]}},
         "minigame":{"validity":"valid","ageMs":10,"value":{"open":false}},
         "nosmall":true}
        """.Replace("OBJECTIVES", Five("{\"current\":2,\"maximum\":5}"));

    static JsonElement Changed(Action<JsonObject> change)
    {
        var frame = JsonNode.Parse(Frame)!.AsObject();
        change(frame);
        return JsonDocument.Parse(frame.ToJsonString()).RootElement;
    }

    static JsonObject Value(JsonObject frame, string field) => frame[field]!["value"]!.AsObject();

    [Fact]
    public void ParseGivesTheBagsThePetAndTheQuestOfTheFrame()
    {
        var snapshot = CharacterSnapshot.Parse(JsonDocument.Parse(Frame).RootElement);

        Assert.Equal((7L, 200L, new Epochs(1, 2, 3)), (snapshot.Revision, snapshot.AgeMs, snapshot.Epochs));
        var bags = snapshot.Inventory.Value!;
        Assert.Equal([0, 1], bags.Select(bag => bag.Type));
        Assert.Equal(new ItemEntry(3, 1, 1, 7, -2, null, null, 0), Assert.Single(bags[0].Items));
        Assert.Equal(48, bags[1].Slots);
        Assert.Equal([new ItemEntry(0, 2024, 20, null, null, null, null, 0), new ItemEntry(5, 1012, 3, null, null, 1, 2, 0)], bags[1].Items);
        Assert.Equal(new PetContent(true, 900, 317, 80, 12, false, true, "Rex", new PartnerContent(true, 901, true, null), 1000), snapshot.Pet.Value);
        var quest = Assert.Single(snapshot.Quests.Value!.Quests);
        Assert.Equal((0, 1500, 1, false), (quest.Slot, quest.Quest, quest.Goal, quest.Finished));
        Assert.Equal([new QuestObjective(2, 5), new QuestObjective(-1, -1)], quest.Objectives.Take(2));
        Assert.Equal(new StatsContent(new Vital(50, 100), new Vital(0, 1)), snapshot.Stats.Value);
        Assert.True(Assert.Single(snapshot.Skills.Value!).OnCooldown);
        Assert.Equal(new EffectEntry(40, "bf", 1, 600, 30000), Assert.Single(snapshot.Effects.Value!.Effects));
        Assert.Equal(new MinigameContent(false, null, null, 0, null, null, null), snapshot.Minigame.Value);
        // Each fact keeps its own age and validity; an unknown one holds no value.
        Assert.Equal((FieldValidity.Stale, 5000L, 3), (snapshot.Fishing.Validity, snapshot.Fishing.AgeMs, snapshot.Fishing.Value!.Level));
        Assert.Equal((FieldValidity.Unknown, false), (snapshot.Group.Validity, snapshot.Group.HasValue));
        Assert.True(snapshot.NosMall);
    }

    [Fact]
    public void AFrameOutsideTheContractIsInvalidData()
    {
        Action<JsonObject>[] breaches =
        [
            frame => frame.Remove("revision"),
            frame => frame["revision"] = "7",
            frame => frame["type"] = "agentState",
            frame => frame["epochs"]!["scene"] = -1,
            frame => frame["stats"]!["validity"] = "maybe",
            frame => frame["stats"]!["ageMs"] = -1,
            frame => frame["fishing"]!.AsObject().Remove("value"),
            frame => Value(frame, "stats")["hp"]!["max"] = 0,
            frame => Value(frame, "stats")["hp"]!["current"] = 101,
            frame => Value(frame, "skills")["skills"] = new JsonArray([.. Enumerable.Range(0, 201).Select(_ => Value(frame, "skills")["skills"]![0]!.DeepClone())]),
            frame => Value(frame, "inventory")["bags"]![0]!["type"] = CharacterSnapshot.MountBag,
            frame => Value(frame, "inventory")["bags"]![0]!["type"] = 4,
            frame => Value(frame, "inventory")["bags"]![0]!["type"] = 1,
            frame => Value(frame, "inventory")["bags"]![1]!["items"]![0]!["vnum"] = 0,
            frame => Value(frame, "inventory")["bags"]![1]!["items"]![0]!["equipType"] = "ring",
            frame => Value(frame, "pet")["hpPercent"] = 101,
            frame => Value(frame, "pet")["id"] = 3_000_000_000,
            frame => frame["group"] = JsonNode.Parse("""{"validity":"valid","ageMs":0,"value":{"groupId":1,"members":[]}}"""),
            frame => Value(frame, "fishing")["level"] = 51,
            frame => Value(frame, "effects")["effects"]![0]!["source"] = "xx",
            frame => Value(frame, "quests")["quests"]![0]!["objectives"]!.AsArray().RemoveAt(0),
            frame => Value(frame, "minigame")["score"] = 0,
            frame => frame["minigame"]!["value"] = JsonNode.Parse("""{"open":true,"game":"chess","phase":"entry","score":0}"""),
            frame => frame["nosmall"] = 1,
        ];
        foreach (var breach in breaches)
            Assert.Throws<InvalidDataException>(() => CharacterSnapshot.Parse(Changed(breach)));
        Assert.Throws<InvalidDataException>(() => CharacterSnapshot.Parse(JsonDocument.Parse("[]").RootElement));
    }

    [Fact]
    public void OptionalPartsStayDistinctFromAbsentOnes()
    {
        var snapshot = CharacterSnapshot.Parse(Changed(frame =>
        {
            frame["pet"]!["value"] = JsonNode.Parse("""{"present":false,"partner":{"present":false}}""");
            frame["minigame"]!["value"] = JsonNode.Parse("""{"open":true,"game":"fishPond","phase":"playing","score":10,"level":2}""");
            frame["nosmall"] = false;
        }));
        // An absent pet is not read further, but its partner still is.
        Assert.Equal(new PetContent(false, 0, 0, 0, 0, false, false, null, new PartnerContent(false, 0, null, null), null), snapshot.Pet.Value);
        Assert.Equal(new MinigameContent(true, "fishPond", "playing", 10, null, 2, null), snapshot.Minigame.Value);
        Assert.False(snapshot.NosMall);
        Assert.Null(CharacterSnapshot.Parse(Changed(frame => frame.Remove("nosmall"))).NosMall);
    }

    [Fact]
    public void AgedMovesEveryAgeTogetherOrRefuses()
    {
        var snapshot = CharacterSnapshot.Parse(JsonDocument.Parse(Frame).RootElement);

        var aged = snapshot.Aged(7, 750)!;
        Assert.Equal((7L, 750L, snapshot.Epochs, (bool?)true), (aged.Revision, aged.AgeMs, aged.Epochs, aged.NosMall));
        long[] Ages(CharacterSnapshot s) => [s.Stats.AgeMs, s.Skills.AgeMs, s.Inventory.AgeMs, s.Pet.AgeMs, s.Group.AgeMs,
            s.Fishing.AgeMs, s.Effects.AgeMs, s.Quests.AgeMs, s.Minigame.AgeMs];
        Assert.Equal(Ages(snapshot).Select(age => age + 550), Ages(aged));
        Assert.Same(snapshot.Pet.Value, aged.Pet.Value);
        Assert.Equal(Ages(snapshot), Ages(snapshot.Aged(7, 200)!));

        Assert.Null(snapshot.Aged(8, 750));
        Assert.Null(snapshot.Aged(7, 199));
        // A fact whose age cannot grow any further refuses the whole snapshot.
        var oldest = CharacterSnapshot.Parse(Changed(frame => frame["quests"]!["ageMs"] = long.MaxValue));
        Assert.Null(oldest.Aged(7, 201));
    }
}
