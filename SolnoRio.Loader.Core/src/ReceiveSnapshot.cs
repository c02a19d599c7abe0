/*
 * Turns one JSON status frame into an immutable snapshot. Parse checks the frame type, then builds
 * each part through Part, Number, Age and Kind, which read a field as missing when it is absent or
 * JSON null. ParseRoom and Counter build the room and its mission. Any low-level JSON error is
 * rethrown as InvalidDataException, so callers handle one exception type.
 */
using System.Text.Json;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The status topic: whether the agent watches the game's messages at all (On), and what they
/// show now: the raid, the time-space room, the dialog, gold, the exchange window, effect signals,
/// hits and the specialist card's wait. Anything not shown is null.
/// </summary>
public sealed record ReceiveSnapshot
{
    /// <summary>
    /// Read with GetProperty, so a frame without "on" is rejected rather than read as false.
    /// </summary>
    public bool On { get; init; }
    public RaidShown? Raid { get; init; }
    public RoomShown? Room { get; init; }
    public DialogShown? Dialog { get; init; }
    public GoldShown? Gold { get; init; }
    public ExchangeShown? Exchange { get; init; }
    public IReadOnlyList<EffectSignal>? Signals { get; init; }
    public CombatShown? Combat { get; init; }
    public SpecialistWait? SpecialistWait { get; init; }

    /// <summary>
    /// Reads a <c>status</c> frame, whose parts are plain objects that are absent or null when not
    /// shown; a breach throws <see cref="InvalidDataException"/>.
    /// </summary>
    public static ReceiveSnapshot Parse(JsonElement frame)
    {
        try
        {
            // This InvalidDataException does not match the catch filter below, so it leaves
            // unchanged.
            if (!FrameParsing.Is(frame, "type", "status"u8))
                throw new InvalidDataException($"Expected a status frame, got: {frame}");
            // Every part is optional, but once a part is present, its inner fields read with
            // GetProperty are required; a missing one throws KeyNotFoundException and is wrapped.
            return new ReceiveSnapshot
            {
                On = frame.GetProperty("on").GetBoolean(),
                Raid = Part(frame, "raid", raid => new RaidShown(
                    raid.GetProperty("leaderId").GetInt32(), [.. raid.GetProperty("members").EnumerateArray().Select(member => member.GetInt32())])),
                Room = Part(frame, "room", ParseRoom),
                Dialog = Part(frame, "dialog", dialog => new DialogShown(
                    dialog.GetProperty("sequence").GetUInt32(),
                    Age(dialog, "ageMs"),
                    Kind<DialogAnswerKind>(dialog, "kind"),
                    FrameParsing.Text(dialog, "topic") ?? "",
                    FrameParsing.Text(dialog, "argument") ?? "",
                    dialog.GetProperty("answerable").GetBoolean(),
                    dialog.GetProperty("hasDeny").GetBoolean(),
                    Number(dialog, "type"),
                    FrameParsing.Text(dialog, "message"))),
                Gold = Part(frame, "gold", gold => new GoldShown(
                    CharacterSnapshot.LongRange(gold, "gold", 0, long.MaxValue), gold.GetProperty("seq").GetInt64())),
                Exchange = Part(frame, "exchange", exchange => new ExchangeShown(
                    exchange.GetProperty("open").GetBoolean(),
                    exchange.GetProperty("seq").GetInt64(),
                    exchange.GetProperty("partnerId").GetInt32(),
                    exchange.GetProperty("partnerGold").GetInt64(),
                    exchange.GetProperty("partnerBank").GetInt64(),
                    Number(exchange, "closed"),
                    Part(exchange, "partnerItems", items => (IReadOnlyList<TradeItem>)[.. items.EnumerateArray().Select(item => new TradeItem(
                        item.GetProperty("bag").GetInt32(), item.GetProperty("slot").GetInt32(),
                        item.GetProperty("vnum").GetInt32(), item.GetProperty("amount").GetInt32()))]))),
                Signals = Part(frame, "signals", signals => (IReadOnlyList<EffectSignal>)[.. signals.EnumerateArray().Select(signal => new EffectSignal(
                    signal.GetProperty("seq").GetInt64(),
                    Kind<EffectSignalKind>(signal, "kind"),
                    signal.GetProperty("entityType").GetInt32(),
                    signal.GetProperty("entityId").GetInt32(),
                    signal.GetProperty("effect").GetInt32(),
                    signal.GetProperty("state").GetInt32(),
                    Age(signal, "ageMs")))]),
                Combat = Part(frame, "combat", combat => new CombatShown([.. combat.GetProperty("hits").EnumerateArray().Select(hit => new CombatHit(
                    hit.GetProperty("attackerId").GetInt64(), hit.GetProperty("targetId").GetInt64(), Age(hit, "lastAgeMs")))])),
                SpecialistWait = Part(frame, "specialistWait", wait => new SpecialistWait(
                    wait.GetProperty("seq").GetInt64(), wait.GetProperty("seconds").GetInt32(), Age(wait, "ageMs"))),
            };
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException or ArgumentException)
        {
            // KeyNotFoundException comes from a missing required field, InvalidOperationException
            // from a value of the wrong JSON kind, and FormatException from a number that does not
            // fit its type. The inner exception is kept.
            throw new InvalidDataException($"The status is outside the contract: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Only the count of rewards is read, from 0 to 64 through CharacterSnapshot.Range, and it is
    /// expanded into that many RoomReward entries; 3 gives three. "npcTalk" gives a RoomNpcTalk
    /// only when it is present and true. A JSON null there makes GetBoolean throw.
    /// </summary>
    static RoomShown ParseRoom(JsonElement room) => new(
        room.GetProperty("map").GetInt32(),
        Number(room, "roomX"),
        Number(room, "roomY"),
        Number(room, "template"),
        FrameParsing.Text(room, "objective"),
        Number(room, "targetVNum"),
        Number(room, "targetCount"),
        room.GetProperty("scored").GetBoolean(),
        [.. Enumerable.Repeat(new RoomReward(), CharacterSnapshot.Range(room, "rewards", 0, 64))],
        [.. room.GetProperty("portals").EnumerateArray().Select(portal => new RoomPortal(
            portal.GetProperty("index").GetInt32(), portal.GetProperty("x").GetInt32(), portal.GetProperty("y").GetInt32(),
            portal.GetProperty("type").GetInt32(), portal.GetProperty("disabled").GetBoolean()))],
        Part(room, "stones", stones => (IReadOnlyList<RoomStone>)[.. stones.EnumerateArray().Select(stone => new RoomStone(
            stone.GetProperty("x").GetInt32(), stone.GetProperty("y").GetInt32()))]),
        room.TryGetProperty("npcTalk", out var talk) && talk.GetBoolean() ? new RoomNpcTalk() : null,
        Number(room, "stoneSeeds"))
    {
        // Mission and Minimap are set in an object initializer after the constructor runs. A
        // missing mission stays null, while a missing minimap becomes an empty list, so readers
        // never see a null minimap.
        Mission = Part(room, "mission", mission => new RoomMission(
            mission.GetProperty("killAll").GetBoolean(),
            mission.GetProperty("goToExit").GetBoolean(),
            Part(mission, "kill", Counter),
            Part(mission, "collect", Counter),
            Part(mission, "talks", Counter),
            Part(mission, "interact", Counter),
            mission.GetProperty("protectNpc").GetBoolean(),
            Number(mission, "lives"))),
        Minimap = Part(room, "minimap", marks => (IReadOnlyList<MinimapMark>)[.. marks.EnumerateArray().Select(mark => new MinimapMark(
            mark.GetProperty("x").GetInt32(), mark.GetProperty("y").GetInt32(), mark.GetProperty("state").GetInt32()))]) ?? [],
    };

    /// <summary>
    /// All three fields are required once the counter object is present, so a partly written
    /// counter rejects the whole frame.
    /// </summary>
    static MissionCounter Counter(JsonElement counter) => new(
        counter.GetProperty("vnum").GetInt32(), counter.GetProperty("done").GetInt32(), counter.GetProperty("total").GetInt32());

    /// <summary>
    /// The class constraint lets a missing part be null; list parts are cast to IReadOnlyList at
    /// the call so that the collection expression has a target type.
    /// </summary>
    static T? Part<T>(JsonElement obj, string name, Func<JsonElement, T> parse) where T : class =>
        obj.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? parse(value) : null;

    /// <summary>
    /// A present value that is not a number throws InvalidOperationException, and one that is too
    /// big for an int throws FormatException; both are wrapped by Parse.
    /// </summary>
    static int? Number(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value.GetInt32() : null;

    /// <summary>
    /// Ages are bounded from 0 to long.MaxValue, so a negative age is outside the accepted range.
    /// </summary>
    static long Age(JsonElement obj, string name) => CharacterSnapshot.LongRange(obj, name, 0, long.MaxValue);

    // An enum member by its camel-case name, as the frame writes it.
    static T Kind<T>(JsonElement obj, string name) where T : struct, Enum
    {
        // A missing or null field gives null text, which equals no name, so the method ends in the
        // throw.
        string? text = FrameParsing.Text(obj, name);
        // The match ignores case, so a frame value "fooBar" finds a member named FooBar. The exact
        // member name is then passed to Enum.Parse. The InvalidDataException thrown here is not
        // caught by Parse's filter.
        return Enum.GetNames<T>().FirstOrDefault(known => string.Equals(known, text, StringComparison.OrdinalIgnoreCase)) is { } found
            ? Enum.Parse<T>(found)
            : throw new InvalidDataException($"Unknown {name} '{text}'.");
    }
}
