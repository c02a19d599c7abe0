// Stand-in for the game client with its agent loaded: the world one client window shows (the
// character, its bags, pet, partner and quests, the scene of each map, the dialog on screen), read
// from a world file, answered as the agent's frames and changed by each act plainly, as the act
// names it; an aggressive monster hits the character while it sits, and a kill counts on the quest
// objectives for its monster. No game rules beyond that and no canned replies.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SolnoRio.Loader.Core;

namespace SolnoRio.Loader.Stubs;

public sealed partial class World
{
    static readonly JsonSerializerOptions FileOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    readonly Lock _gate = new();
    uint _sequence;

    public WorldCharacter Character { get; set; } = new();
    public List<WorldBag> Bags { get; set; } = [];
    public WorldPet? Pet { get; set; }
    public WorldPartner? Partner { get; set; }
    public List<WorldQuest> Quests { get; set; } = [];
    /// <summary>The scene of each map by its id; the character sees the one of its map.</summary>
    public Dictionary<int, WorldScene> Maps { get; set; } = [];
    /// <summary>The dialog or invitation on screen.</summary>
    public WorldDialog? Dialog { get; set; }
    /// <summary>The values of the character snapshot's skills, group, fishing, effects and minigame, as the frame writes them; unknown when absent.</summary>
    public JsonNode? Skills { get; set; }
    public JsonNode? Group { get; set; }
    public JsonNode? Fishing { get; set; }
    public JsonNode? Effects { get; set; }
    public JsonNode? Minigame { get; set; }
    /// <summary>The status topic's signals, hits, specialist wait and time-space room, as the frame writes them; not shown when absent.</summary>
    public JsonNode? Signals { get; set; }
    public JsonNode? Combat { get; set; }
    public JsonNode? SpecialistWait { get; set; }
    public JsonNode? Room { get; set; }
    public WorldEpochs Epochs { get; set; } = new();
    /// <summary>The character snapshot's revision, moved by every act applied.</summary>
    public long Revision { get; set; } = 1;
    public string BuildSha256 { get; set; } = new('0', 64);
    /// <summary>The schema the agent speaks.</summary>
    public string SchemaVersion { get; set; } = AgentClient.SchemaVersion;
    /// <summary>What the character said, in order: talks, dialog answers and registrations.</summary>
    public List<string> Said { get; set; } = [];
    /// <summary>The messages sent as they are (<c>Dispatch</c>), in order.</summary>
    public List<string> Dispatched { get; set; } = [];

    /// <summary>The scene of the character's map.</summary>
    [JsonIgnore]
    public WorldScene Scene => Maps.TryGetValue(Character.Map, out var scene) ? scene : Maps[Character.Map] = new();

    public static World Parse(string json) => JsonSerializer.Deserialize<World>(json, FileOptions)
        ?? throw new InvalidDataException("The world file is empty.");

    public static World Load(string path) => Parse(File.ReadAllText(path));

    /// <summary>The world as a world file, as it stands now.</summary>
    public string ToJson()
    {
        lock (_gate)
            return JsonSerializer.Serialize(this, FileOptions);
    }

    /// <summary>The bag of a type, or null when the world has none.</summary>
    public WorldBag? Bag(int type) => Bags.Find(bag => bag.Type == type);

    /// <summary>The item in a bag's slot, or null.</summary>
    public WorldItem? Item(int bag, int slot) => Bag(bag)?.Items.Find(item => item.Slot == slot);

    /// <summary>Answers one message of the loader with one frame.</summary>
    public string Answer(string line)
    {
        lock (_gate)
        {
            JsonElement message;
            try
            {
                using var document = JsonDocument.Parse(line);
                message = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                return Error("bad_request").ToJsonString();
            }
            if (message.ValueKind != JsonValueKind.Object || FrameParsing.Text(message, "schemaVersion") != SchemaVersion)
                return Error("schema").ToJsonString();
            JsonObject answer = FrameParsing.Text(message, "type") switch
            {
                "read" => FrameParsing.Text(message, "frame") switch
                {
                    "agentState" => AgentState(),
                    "characterSnapshot" => CharacterSnapshot(),
                    "scene" => SceneFrame(),
                    "mapGrid" => MapGridFrame(message.GetProperty("map").GetInt32()),
                    _ => Error("unknown_frame"),
                },
                "receive" => FrameParsing.Text(message, "topic") == "status" ? Status() : Error("unsupported_topic"),
                "act" => ActResult(Apply(message)),
                _ => Dispatch(line),
            };
            return answer.ToJsonString();
        }
    }

    // The map's walkable cells, as its scene in the world file lists them; unknown where it lists none.
    JsonObject MapGridFrame(int map)
    {
        var frame = Frame("mapGrid");
        frame["map"] = map;
        frame["grid"] = Known(Maps.TryGetValue(map, out var scene) && scene.Grid is { } grid
            ? new JsonObject { ["width"] = grid.Width, ["height"] = grid.Height, ["cells"] = string.Concat(grid.Rows) }
            : null);
        return frame;
    }

    JsonObject Frame(string type) => new() { ["schemaVersion"] = SchemaVersion, ["type"] = type };

    JsonObject Error(string reason)
    {
        var frame = Frame("error");
        frame["reason"] = reason;
        return frame;
    }

    JsonObject Dispatch(string line)
    {
        Dispatched.Add(line);
        return Frame("ack");
    }

    static JsonObject Valid(JsonNode? value) => new() { ["validity"] = "valid", ["ageMs"] = 0, ["value"] = value };

    static JsonObject Known(JsonNode? value) => value is null
        ? new JsonObject { ["validity"] = "unknown", ["ageMs"] = 0 }
        : Valid(value.DeepClone());

    static JsonObject Vital(WorldVital vital) => new() { ["current"] = vital.Current, ["max"] = vital.Max };

    public JsonObject AgentState()
    {
        var frame = Frame("agentState");
        frame["epochs"] = Epochs.ToFrame();
        frame["identity"] = Valid(new JsonObject { ["id"] = Character.Id, ["level"] = Character.Level, ["name"] = Character.Name });
        frame["map"] = Valid(new JsonObject { ["id"] = Character.Map, ["channel"] = Character.Channel });
        frame["position"] = Valid(new JsonObject { ["x"] = Character.X, ["y"] = Character.Y });
        frame["hp"] = Valid(Vital(Character.Hp));
        frame["mp"] = Valid(Vital(Character.Mp));
        frame["buildSha256"] = BuildSha256;
        return frame;
    }

    public JsonObject CharacterSnapshot()
    {
        var frame = Frame("characterSnapshot");
        frame["revision"] = Revision;
        frame["ageMs"] = 0;
        frame["epochs"] = Epochs.ToFrame();
        frame["stats"] = Valid(new JsonObject { ["hp"] = Vital(Character.Hp), ["mp"] = Vital(Character.Mp) });
        frame["skills"] = Known(Skills);
        frame["inventory"] = Valid(new JsonObject
        {
            // The mount inventory is not sent on this protocol.
            ["bags"] = new JsonArray([.. Bags.Where(bag => bag.Type != Core.CharacterSnapshot.MountBag).Select(bag => new JsonObject
            {
                ["type"] = bag.Type,
                ["slots"] = bag.Slots,
                ["items"] = JsonSerializer.SerializeToNode(bag.Items.OrderBy(item => item.Slot), FileOptions),
            })]),
        });
        var pet = Pet is null
            ? new JsonObject { ["present"] = false }
            : new JsonObject
            {
                ["present"] = true, ["id"] = Pet.Id, ["vnum"] = Pet.Vnum, ["hpPercent"] = Pet.HpPercent, ["speed"] = Pet.Speed,
                ["cantMove"] = Pet.CantMove, ["cantAttack"] = Pet.CantAttack, ["name"] = Pet.Name,
            };
        if (Pet?.Loyalty is { } loyalty)
            pet["loyalty"] = loyalty;
        pet["partner"] = Partner is null
            ? new JsonObject { ["present"] = false }
            : JsonSerializer.SerializeToNode(new { present = true, Partner.Id, Partner.Transformed, Partner.Loyalty }, FileOptions);
        frame["pet"] = Valid(pet);
        frame["group"] = Known(Group);
        frame["fishing"] = Known(Fishing);
        frame["effects"] = Known(Effects);
        frame["quests"] = Valid(new JsonObject
        {
            ["quests"] = new JsonArray([.. Quests.Select(quest => new JsonObject
            {
                ["slot"] = quest.Slot,
                ["quest"] = quest.Quest,
                ["goal"] = quest.Goal,
                ["finished"] = quest.Finished,
                ["objectives"] = new JsonArray([.. Enumerable.Range(0, 5).Select(i => i < quest.Objectives.Count
                    ? new JsonObject { ["current"] = quest.Objectives[i].Current, ["maximum"] = quest.Objectives[i].Maximum }
                    : new JsonObject { ["current"] = -1, ["maximum"] = -1 })]),
            })]),
        });
        frame["minigame"] = Minigame is null ? Valid(new JsonObject { ["open"] = false }) : Valid(Minigame.DeepClone());
        return frame;
    }

    public JsonObject SceneFrame()
    {
        var scene = Scene;
        var frame = Frame("scene");
        frame["epochs"] = Epochs.ToFrame();
        frame["scene"] = Valid(new JsonObject
        {
            ["monsters"] = JsonSerializer.SerializeToNode(scene.Monsters, FileOptions),
            ["npcs"] = new JsonArray([.. scene.Npcs.Select(npc => new JsonObject { ["id"] = npc.Id, ["vnum"] = npc.Vnum, ["x"] = npc.X, ["y"] = npc.Y })]),
            ["players"] = JsonSerializer.SerializeToNode(scene.Players, FileOptions),
            ["items"] = new JsonArray([.. scene.Drops.Select(drop => new JsonObject
            {
                ["dropId"] = drop.DropId, ["vnum"] = drop.Vnum, ["x"] = drop.X, ["y"] = drop.Y, ["ownerId"] = drop.OwnerId, ["quest"] = drop.Quest,
            })]),
            ["sitting"] = Character.Sitting,
            ["portals"] = new JsonArray([.. scene.Portals.Select(portal => new JsonObject { ["x"] = portal.X, ["y"] = portal.Y, ["toMap"] = portal.ToMap })]),
        });
        return frame;
    }

    public JsonObject Status()
    {
        var frame = Frame("status");
        frame["on"] = true;
        frame["dialog"] = Dialog is null ? null : new JsonObject
        {
            ["sequence"] = Dialog.Sequence,
            ["ageMs"] = Math.Max(0, Environment.TickCount64 - Dialog.ShownAt),
            ["kind"] = Dialog.Kind,
            ["topic"] = Dialog.Topic,
            ["argument"] = Dialog.Argument,
            ["answerable"] = Dialog.Answerable,
            ["hasDeny"] = Dialog.HasDeny,
            ["type"] = Dialog.Type,
            ["message"] = Dialog.Message,
        };
        frame["gold"] = new JsonObject { ["gold"] = Character.Gold, ["seq"] = Revision };
        frame["signals"] = Signals?.DeepClone();
        frame["combat"] = Combat?.DeepClone() ?? Hits();
        frame["specialistWait"] = SpecialistWait?.DeepClone();
        frame["room"] = Room?.DeepClone();
        frame["exchange"] = Exchange?.ToFrame();
        return frame;
    }

    // The hits of the aggressive monsters alive on the map while the character sits; none otherwise.
    JsonObject? Hits() => Character.Sitting && Scene.Monsters.Where(monster => monster.Aggressive && monster.HpPercent > 0).ToList() is { Count: > 0 } hitting
        ? new JsonObject { ["hits"] = new JsonArray([.. hitting.Select(monster => new JsonObject { ["attackerId"] = monster.Id, ["targetId"] = Character.Id, ["lastAgeMs"] = 0 })]) }
        : null;

    JsonObject ActResult(string? refused)
    {
        var frame = Frame("actResult");
        frame["sent"] = refused is null;
        frame["reason"] = refused;
        return frame;
    }

    /// <summary>
    /// Applies one act frame (<c>AgentActRequest.ToFrame</c>'s shape) to the world: null when it
    /// did, else the reason it is refused. A context other than the character, map and scene now
    /// is stale.
    /// </summary>
    public string? Apply(JsonElement act)
    {
        lock (_gate)
        {
            try
            {
                var context = act.GetProperty("context");
                if (context.GetProperty("characterId").GetInt64() != Character.Id
                    || context.GetProperty("mapId").GetInt64() != Character.Map
                    || context.GetProperty("sceneEpoch").GetInt64() != Epochs.Scene)
                    return "stale_context";
                string? refused = FrameParsing.Text(act, "action") switch
                {
                    "walk" => Walk(Int(act, "x"), Int(act, "y")),
                    "portal" => Portal(),
                    "npcRun" => NpcRun(Int(act, "entityId"), Int(act, "runType"), Int(act, "runSubtype")),
                    "npcRequest" => Talk(Int(act, "npcId")),
                    "dialogAnswer" => AnswerDialog(Int(act, "dialogSequence"), FrameParsing.Text(act, "answer")!),
                    "eventRegister" => AnswerDialog(Int(act, "dialogSequence"), "register"),
                    "closeDialog" => CloseDialog(),
                    "rest" => Rest(FrameParsing.Text(act, "posture") == "sit"),
                    "use" => Use(Int(act, "bag"), Int(act, "slot"), Int(act, "vnum")),
                    "wear" => act.TryGetProperty("mate", out _) ? "not_supported" : Wear(Int(act, "slot"), Int(act, "vnum")),
                    "remove" => TakeOff(Int(act, "slot"), Int(act, "vnum")),
                    "itemMove" => Move(Int(act, "bag"), Int(act, "slot"), Int(act, "vnum"), Int(act, "amount"), Int(act, "bag"), Int(act, "toSlot")),
                    "bagMove" => Move(Int(act, "bag"), Int(act, "slot"), Int(act, "vnum"), null, Int(act, "toBag"), Int(act, "toSlot")),
                    "itemDrop" => Drop(Int(act, "bag"), Int(act, "slot"), Int(act, "vnum"), Int(act, "amount")),
                    "cast" => Cast(Int(act, "castId"), Int(act, "targetId")),
                    "minigameButton" => MinigameButton(FrameParsing.Text(act, "button")!),
                    "minigameStart" => MinigameStep("ready", "playing"),
                    "minigamePlay" => FrameParsing.Text(act, "input") == "press" ? MinigamePress() : MinigameStep("playing", "score"),
                    "target" => Record($"target {FrameParsing.Text(act, "target")} {Int(act, "targetId")}"),
                    "mateAttack" => Scene.Monsters.Exists(monster => monster.Id == Int(act, "targetId"))
                        ? Record($"attack {FrameParsing.Text(act, "mate")} {Int(act, "targetId")}") : "unknown_target",
                    "petWalk" => MateWalk(act.TryGetProperty("mate", out _) ? Partner?.Id : Pet?.Id, Int(act, "x"), Int(act, "y")),
                    "petSkill" or "partnerSkill" => Record($"{FrameParsing.Text(act, "action")} {Int(act, "skill")}"),
                    "spTransform" => Record($"spTransform {Int(act, "vnum")}"),
                    "timeSpaceEnter" => Record("timeSpaceEnter"),
                    "exchangeRequest" => ExchangeRequest(Int(act, "playerId")),
                    "exchangeOffer" => ExchangeOffer(Int(act, "playerId"), act.GetProperty("gold").GetInt64(),
                        act.TryGetProperty("vnum", out _) ? new WorldItem { Slot = Int(act, "slot"), Vnum = Int(act, "vnum"), Quantity = Int(act, "amount") } : null,
                        act.TryGetProperty("bag", out _) ? Int(act, "bag") : 0),
                    "exchangeConfirm" => ExchangeConfirm(Int(act, "playerId"), act.GetProperty("partnerGold").GetInt64()),
                    "exchangeCancel" => ExchangeCancel(Int(act, "playerId")),
                    "loginStep" => LoginStep(FrameParsing.Text(act, "step")!, act),
                    var other => $"not_supported: {other}",
                };
                if (refused is null)
                    Revision++;
                return refused;
            }
            catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException or FormatException)
            {
                return "bad_request";
            }
        }
    }

    static int Int(JsonElement act, string name) => act.GetProperty(name).GetInt32();

    string? Walk(int x, int y)
    {
        (Character.X, Character.Y) = (x, y);
        return null;
    }

    // The portal the character stands on or beside.
    string? Portal()
    {
        var portal = Scene.Portals.Find(portal => Math.Max(Math.Abs(portal.X - Character.X), Math.Abs(portal.Y - Character.Y)) <= 1);
        return portal is null ? "no_portal" : Enter(portal.ToMap, portal.ToX, portal.ToY);
    }

    string? NpcRun(int npcId, int runType, int runSubtype)
    {
        var run = Scene.Npcs.Find(npc => npc.Id == npcId)?.Runs.Find(run => run.RunType == runType && run.RunSubtype == runSubtype);
        if (run is null)
            return "unknown_target";
        // A run without a map is a question of the NPC's; it moves nobody.
        if (run.ToMap == 0)
        {
            Said.Add($"run {runType} {runSubtype}");
            return null;
        }
        return Enter(run.ToMap, run.ToX, run.ToY);
    }

    // The cast takes the monster down; the kill counts on the objectives for its monster, and a quest
    // whose objectives are all reached is finished.
    string? Cast(int castId, int monsterId)
    {
        var monster = Scene.Monsters.Find(monster => monster.Id == monsterId && monster.HpPercent > 0);
        if (monster is null)
            return "unknown_target";
        monster.HpPercent = 0;
        Said.Add($"cast {castId} on {monsterId}");
        foreach (var quest in Quests)
        {
            if (quest.Objectives.Find(objective => objective.Monster == monster.Vnum && objective.Current < objective.Maximum) is not { } counted)
                continue;
            counted.Current++;
            quest.Finished = quest.Objectives.All(objective => objective.Current >= objective.Maximum);
        }
        return null;
    }

    // The minigame window's buttons, each to the phase it names: enter readies the game, score shows
    // the result, claim takes the reward, continue readies the next game, finish closes the window.
    string? MinigameButton(string button) => button switch
    {
        "enter" => MinigameStep("entry", "ready"),
        "score" => MinigameStep("score", "result"),
        "claim" => MinigameStep("result", "rewardDelivered"),
        "continue" => MinigameStep("rewardDelivered", "ready"),
        "finish" when Minigame?["phase"]?.GetValue<string>() == "rewardDelivered" => CloseMinigame(),
        _ => "wrong_state",
    };

    string? MinigameStep(string from, string to)
    {
        if (Minigame?["phase"]?.GetValue<string>() != from)
            return "wrong_state";
        Minigame["phase"] = to;
        if (to == "playing")
            Minigame["score"] = 0;
        return null;
    }

    // A press while playing scores a point.
    string? MinigamePress()
    {
        if (Minigame?["phase"]?.GetValue<string>() != "playing")
            return "wrong_state";
        Minigame["score"] = Minigame["score"]!.GetValue<int>() + 1;
        return null;
    }

    string? CloseMinigame()
    {
        Minigame = null;
        return null;
    }

    string? Enter(int map, int x, int y)
    {
        (Character.Map, Character.X, Character.Y) = (map, x, y);
        Epochs.Scene++;
        return null;
    }

    string? Talk(int npcId)
    {
        var npc = Scene.Npcs.Find(npc => npc.Id == npcId);
        if (npc is null)
            return "unknown_target";
        Said.Add($"talk {npcId}");
        if (npc.Dialog is not null)
        {
            _sequence = Math.Max(_sequence, Dialog?.Sequence ?? 0) + 1;
            Dialog = npc.Dialog.Shown(_sequence);
        }
        return null;
    }

    string? AnswerDialog(long sequence, string answer)
    {
        if (Dialog is null || Dialog.Sequence != sequence)
            return "wrong_state";
        _sequence = Math.Max(_sequence, Dialog.Sequence);
        Said.Add($"{answer} {Dialog.Topic}");
        if (Dialog.Topic == "req_exc" && answer == "accept")
            OpenExchange();
        Dialog = null;
        return null;
    }

    string? CloseDialog()
    {
        Dialog = null;
        return null;
    }

    string? Rest(bool sit)
    {
        Character.Sitting = sit;
        return null;
    }

    // The item of the act, or the reason there is none.
    string? Find(int bag, int slot, int vnum, out WorldItem item)
    {
        item = Item(bag, slot)!;
        return item is null || item.Vnum != vnum ? "no_item" : null;
    }

    string? Use(int bag, int slot, int vnum)
    {
        if (Find(bag, slot, vnum, out var item) is { } missing)
            return missing;
        if (--item.Quantity == 0)
            Bag(bag)!.Items.Remove(item);
        return null;
    }

    // Wears the equipment bag's item on its equip type; what was worn there takes its slot.
    string? Wear(int slot, int vnum)
    {
        if (Find(0, slot, vnum, out var item) is { } missing)
            return missing;
        var worn = Bag(8) ?? Add(new WorldBag { Type = 8, Slots = 18 });
        var before = worn.Items.Find(old => old.Slot == item.EquipType);
        Bag(0)!.Items.Remove(item);
        if (before is not null)
        {
            worn.Items.Remove(before);
            before.Slot = slot;
            Bag(0)!.Items.Add(before);
        }
        item.Slot = item.EquipType;
        worn.Items.Add(item);
        return null;
    }

    string? TakeOff(int equipType, int vnum)
    {
        if (Find(8, equipType, vnum, out var item) is { } missing)
            return missing;
        var bag = Bag(0) ?? Add(new WorldBag { Type = 0 });
        if (Free(bag) is not { } slot)
            return "bag_full";
        Bag(8)!.Items.Remove(item);
        item.Slot = slot;
        bag.Items.Add(item);
        return null;
    }

    WorldBag Add(WorldBag bag)
    {
        Bags.Add(bag);
        return bag;
    }

    static int? Free(WorldBag bag) =>
        Enumerable.Range(0, bag.Slots).Cast<int?>().FirstOrDefault(slot => bag.Items.All(item => item.Slot != slot));

    // Moves an amount (all of it when null) to a slot: into an empty one, onto the same item, or
    // swapping a whole stack with what is there.
    string? Move(int bag, int slot, int vnum, int? amount, int toBag, int toSlot)
    {
        if (Find(bag, slot, vnum, out var item) is { } missing)
            return missing;
        int count = amount ?? item.Quantity;
        if (count > item.Quantity)
            return "bad_amount";
        var to = Bag(toBag) ?? Add(new WorldBag { Type = toBag });
        if (toSlot >= to.Slots)
            return "bad_slot";
        var there = to.Items.Find(other => other.Slot == toSlot);
        var from = Bag(bag)!;
        if (there is not null && there.Vnum == vnum)
        {
            there.Quantity += count;
            if ((item.Quantity -= count) == 0)
                from.Items.Remove(item);
        }
        else if (there is not null)
        {
            if (count != item.Quantity)
                return "slot_taken";
            from.Items.Remove(item);
            to.Items.Remove(there);
            (there.Slot, item.Slot) = (slot, toSlot);
            from.Items.Add(there);
            to.Items.Add(item);
        }
        else if (count == item.Quantity)
        {
            from.Items.Remove(item);
            item.Slot = toSlot;
            to.Items.Add(item);
        }
        else
        {
            item.Quantity -= count;
            to.Items.Add(new WorldItem
            {
                Slot = toSlot, Vnum = vnum, Quantity = count, Upgrade = item.Upgrade, Rare = item.Rare,
                Stone = item.Stone, Runes = item.Runes, EquipType = item.EquipType,
            });
        }
        return null;
    }

    // Drops an amount where the character stands, the character's own.
    string? Drop(int bag, int slot, int vnum, int amount)
    {
        if (Find(bag, slot, vnum, out var item) is { } missing)
            return missing;
        if (amount > item.Quantity)
            return "bad_amount";
        if ((item.Quantity -= amount) == 0)
            Bag(bag)!.Items.Remove(item);
        var drops = Scene.Drops;
        drops.Add(new WorldDrop
        {
            DropId = drops.Count == 0 ? 1 : drops.Max(drop => drop.DropId) + 1,
            Vnum = vnum, X = Character.X, Y = Character.Y, OwnerId = Character.Id, Quantity = amount,
        });
        return null;
    }
}
