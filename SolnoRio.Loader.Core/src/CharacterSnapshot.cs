/*
 * Turns a JSON character-snapshot frame into an immutable record of game-state sections, and
 * rejects any frame whose shape or values fall outside fixed bounds. Parse checks the frame type
 * and reads the revision, age and three epochs. It then hands each section to
 * FrameParsing.Observed along with that section's parser, and those parsers read their integers
 * through Range, LongRange and Optional. Aged later produces a copy in which every section has
 * aged by the same amount, but only for the same revision.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace SolnoRio.Loader.Core;

/// <summary>
/// Revision and AgeMs describe the snapshot as a whole, while each section sits in an ObservedField
/// whose aging FrameParsing.Aged performs.
/// </summary>
public sealed record CharacterSnapshot(
	long Revision, long AgeMs, Epochs Epochs,
	ObservedField<StatsContent> Stats, ObservedField<IReadOnlyList<SkillEntry>> Skills,
	ObservedField<IReadOnlyList<BagContent>> Inventory, ObservedField<PetContent> Pet,
	ObservedField<GroupContent> Group, ObservedField<FishingContent> Fishing,
	ObservedField<EffectsContent> Effects, ObservedField<QuestsContent> Quests,
	ObservedField<MinigameContent> Minigame)
{
	public const int MountBag = 9;   // the mounts bag, not sent on this protocol

	/// <summary>
	/// These are the accepted bag types. MountBag is left out and checked on its own, so that it
	/// gets its own error message.
	/// </summary>
	private static readonly int[] BagTypes = [0, 1, 2, 3, 6, 7, 8];
	/// <summary>
	/// Games and Phases are closed lists that ParseMinigame matches exactly. Any other string
	/// rejects the frame.
	/// </summary>
	private static readonly string[] Games = ["stoneQuarry", "sawMill", "shootingRange", "fishPond"];
	private static readonly string[] Phases = ["entry", "ready", "playing", "between", "score", "result", "rewardDelivered"];

	// NosMall-open is a URL query condition, absent when it does not hold.
	public bool? NosMall { get; init; }

	// Every fact's age advanced together. Null when that would not be true
	// any more — a different revision — and the caller holds the frame for a
	// fresh answer rather than guess.
	public CharacterSnapshot? Aged(long revision, long ageMs)
	{
		// For example, a snapshot at AgeMs 200 asked for ageMs 350 gives a delta of 150, and every
		// section is aged by 150. A smaller ageMs makes the delta negative, and the method returns
		// null.
		long delta = ageMs - AgeMs;
		// The conditions short-circuit, so the first section that FrameParsing.Aged refuses ends
		// the chain, and null is returned without a partial copy.
		if (revision != Revision || delta < 0
			|| !FrameParsing.Aged(Stats, delta, out var stats)
			|| !FrameParsing.Aged(Skills, delta, out var skills)
			|| !FrameParsing.Aged(Inventory, delta, out var inventory)
			|| !FrameParsing.Aged(Pet, delta, out var pet)
			|| !FrameParsing.Aged(Group, delta, out var group)
			|| !FrameParsing.Aged(Fishing, delta, out var fishing)
			|| !FrameParsing.Aged(Effects, delta, out var effects)
			|| !FrameParsing.Aged(Quests, delta, out var quests)
			|| !FrameParsing.Aged(Minigame, delta, out var minigame))
			return null;

		// The with-expression keeps Revision, Epochs and NosMall as they are, and replaces only
		// the age and the aged sections.
		return this with
		{
			AgeMs = ageMs,
			Stats = stats,
			Skills = skills,
			Inventory = inventory,
			Pet = pet,
			Group = group,
			Fishing = fishing,
			Effects = effects,
			Quests = quests,
			Minigame = minigame,
		};
	}

	public static CharacterSnapshot Parse(JsonElement frame)
	{
		try
		{
			// The type is checked first, so a frame of another kind fails with its own content in
			// the message rather than with a missing-property error.
			if (!FrameParsing.Is(frame, "type", "characterSnapshot"u8))
				throw new InvalidDataException($"Expected a character snapshot frame, got: {frame}");

			var epochs = frame.GetProperty("epochs");
			var snapshot = new CharacterSnapshot(
				frame.GetProperty("revision").GetInt64(),
				frame.GetProperty("ageMs").GetInt64(),
				new Epochs(
					FrameParsing.Epoch(epochs, "session"),
					FrameParsing.Epoch(epochs, "character"),
					FrameParsing.Epoch(epochs, "scene")),
				FrameParsing.Observed(frame.GetProperty("stats"), ParseStats),
				FrameParsing.Observed(frame.GetProperty("skills"), ParseSkills),
				FrameParsing.Observed(frame.GetProperty("inventory"), ParseInventory),
				FrameParsing.Observed(frame.GetProperty("pet"), ParsePet),
				FrameParsing.Observed(frame.GetProperty("group"), ParseGroup),
				FrameParsing.Observed(frame.GetProperty("fishing"), value => new FishingContent(Range(value, "level", 1, 50))),
				FrameParsing.Observed(frame.GetProperty("effects"), ParseEffects),
				FrameParsing.Observed(frame.GetProperty("quests"), ParseQuests),
				FrameParsing.Observed(frame.GetProperty("minigame"), ParseMinigame));
			// NosMall is an init property outside the positional parameters, so it is set
			// afterwards. A missing key leaves it null, and a non-boolean value throws
			// InvalidOperationException, which the catch below rewraps.
			return snapshot with
			{
				NosMall = frame.TryGetProperty("nosmall", out var mall) ? mall.GetBoolean() : null,
			};
		}
		catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
		{
			// The JSON reader throws KeyNotFoundException for a missing property, and
			// InvalidOperationException or FormatException for a wrong kind or size. All of these
			// surface as InvalidDataException, with the original exception kept as the inner one.
			throw new InvalidDataException(
				$"The character snapshot is outside the contract: {ex.Message}", ex);
		}
	}

	private static StatsContent ParseStats(JsonElement value) => new(
		ParseVital(value.GetProperty("hp")),
		ParseVital(value.GetProperty("mp")));

	internal static Vital ParseVital(JsonElement value)
	{
		int max = value.GetProperty("max").GetInt32();
		int current = value.GetProperty("current").GetInt32();
		// For example, 0/0 is rejected because max must be at least 1, while 0/10 and 10/10 pass.
		if (max < 1 || current < 0 || current > max)
			throw new InvalidDataException($"The value {current}/{max} is not a plausible vital.");
		return new Vital(current, max);
	}

	private static IReadOnlyList<SkillEntry> ParseSkills(JsonElement value)
	{
		var skills = value.GetProperty("skills");
		// The count is checked before the list is allocated, which caps its capacity at 200.
		if (skills.GetArrayLength() > 200)
			throw new InvalidDataException("More skills than the contract allows.");
		var entries = new List<SkillEntry>(skills.GetArrayLength());
		foreach (var skill in skills.EnumerateArray())
			entries.Add(new SkillEntry(
				Range(skill, "vnum", 1, 65535),
				Range(skill, "castId", 0, 32767),
				Range(skill, "range", 0, 255),
				Range(skill, "mpCost", 0, 32767),
				skill.GetProperty("onCooldown").GetBoolean(),
				Range(skill, "targetMode", 0, 9),
				Range(skill, "targetSide", 0, 9),
				Range(skill, "zone", 0, 65535)));
		return entries;
	}

	private static IReadOnlyList<BagContent> ParseInventory(JsonElement value)
	{
		var bags = new List<BagContent>();
		foreach (var bag in value.GetProperty("bags").EnumerateArray())
		{
			int type = bag.GetProperty("type").GetInt32();
			// The mounts bag is tested before the allowed list, so it gets its dedicated message
			// instead of the generic one.
			if (type == MountBag)
				throw new InvalidDataException("The mounts bag is not sent on this protocol.");
			// The duplicate test scans the bags parsed so far. Since each allowed type may appear
			// once, a valid frame has at most seven bags.
			if (Array.IndexOf(BagTypes, type) < 0 || bags.Any(known => known.Type == type))
				throw new InvalidDataException($"Bag type {type} is unknown or sent twice.");
			int slots = Range(bag, "slots", 0, 1024);
			var items = new List<ItemEntry>();
			// Upgrade, rare, stone and runes may be absent, which gives null. When present they
			// are range-checked, and rare alone admits negative values.
			foreach (var item in bag.GetProperty("items").EnumerateArray())
				items.Add(new ItemEntry(
					Range(item, "slot", 0, 1023),
					Range(item, "vnum", 1, 65535),
					Range(item, "quantity", 1, int.MaxValue),
					Optional(item, "upgrade", 0, 255),
					Optional(item, "rare", -128, 127),
					Optional(item, "stone", 0, 255),
					Optional(item, "runes", 0, 255),
					Range(item, "equipType", 0, 255)));
			bags.Add(new BagContent(type, slots, items));
		}
		return bags;
	}

	private static PetContent ParsePet(JsonElement value)
	{
		// The partner is parsed whether or not the pet is present, so an absent pet still carries
		// its partner.
		PartnerContent? partner = value.TryGetProperty("partner", out var raw) ? ParsePartner(raw) : null;
		// When present is false, none of the other pet keys are read: the numbers become zero and
		// the name and loyalty become null.
		return value.GetProperty("present").GetBoolean()
			? new PetContent(
				Present: true,
				Id: Range(value, "id", 1, int.MaxValue),
				Vnum: Range(value, "vnum", 1, 65535),
				HpPercent: Range(value, "hpPercent", 0, 100),
				Speed: Range(value, "speed", 0, 59),
				CantMove: value.GetProperty("cantMove").GetBoolean(),
				CantAttack: value.GetProperty("cantAttack").GetBoolean(),
				Name: FrameParsing.Text(value, "name"),
				Partner: partner,
				Loyalty: Optional(value, "loyalty", -1000, 3000))
			: new PetContent(false, 0, 0, 0, 0, false, false, null, partner, null);
	}

	/// <summary>
	/// Transformed is null when its key is missing, which is distinct from false.
	/// </summary>
	private static PartnerContent ParsePartner(JsonElement value) =>
		value.GetProperty("present").GetBoolean()
			? new PartnerContent(
				Present: true,
				Id: Range(value, "id", 1, int.MaxValue),
				Transformed: value.TryGetProperty("transformed", out var transformed) ? transformed.GetBoolean() : null,
				Loyalty: Optional(value, "loyalty", -1000, 1000))
			: new PartnerContent(false, 0, null, null);

	private static GroupContent ParseGroup(JsonElement value)
	{
		var members = value.GetProperty("members");
		int count = members.GetArrayLength();
		// An empty array or one with seven or more members rejects the frame. The groupId is read
		// without a range check.
		if (count < 1 || count > 6)
			throw new InvalidDataException("A group has one to six members.");
		var entries = new List<GroupMember>(members.GetArrayLength());
		foreach (var member in members.EnumerateArray())
			entries.Add(new GroupMember(Range(member, "id", 1, int.MaxValue), Range(member, "position", 0, 255)));
		return new GroupContent(value.GetProperty("groupId").GetInt32(), entries);
	}

	private static EffectsContent ParseEffects(JsonElement value)
	{
		var effects = value.GetProperty("effects");
		if (effects.GetArrayLength() > 128)
			throw new InvalidDataException("More effects than the contract allows.");
		var entries = new List<EffectEntry>(effects.GetArrayLength());
		foreach (var effect in effects.EnumerateArray())
		{
			// A null from FrameParsing.Text falls back to an empty string, so the check below
			// rejects it and the message still prints.
			string source = FrameParsing.Text(effect, "source") ?? "";
			if (source is not ("bf" or "vb"))
				throw new InvalidDataException($"Unknown effect source '{source}'.");
			// The upper bound of remainingMs is the upper bound of durationTenths times 100:
			// 2147483647 tenths × 100 ms = 214748364700 ms. That exceeds int, so LongRange reads
			// both fields.
			entries.Add(new EffectEntry(
				Range(effect, "card", 1, 65535),
				source,
				Range(effect, "level", 0, 65535),
				LongRange(effect, "durationTenths", 0, 2147483647),
				LongRange(effect, "remainingMs", 0, 214748364700)));
		}
		// The skipped count comes from the effects object itself, not from any entry, and shares
		// the 128 limit of the list.
		return new EffectsContent(entries, Range(value, "skipped", 0, 128));
	}

	private static QuestsContent ParseQuests(JsonElement value)
	{
		var quests = value.GetProperty("quests");
		// At most 14 quests are allowed, which matches the slot range of 0 to 13 checked per
		// entry.
		if (quests.GetArrayLength() > 14)
			throw new InvalidDataException("More quests than the contract allows.");
		var entries = new List<QuestEntry>(quests.GetArrayLength());
		foreach (var quest in quests.EnumerateArray())
		{
			var objectives = quest.GetProperty("objectives");
			// Every quest must have exactly five objectives, and both current and maximum may be
			// -1.
			if (objectives.GetArrayLength() != 5)
				throw new InvalidDataException("A quest has five objectives.");
			entries.Add(new QuestEntry(
				Slot: Range(quest, "slot", 0, 13),
				Quest: Range(quest, "quest", 1, 65535),
				Goal: Range(quest, "goal", 0, 64),
				Finished: quest.GetProperty("finished").GetBoolean(),
				Objectives: [.. objectives.EnumerateArray().Select(objective => new QuestObjective(
					Current: Range(objective, "current", -1, int.MaxValue),
					Maximum: Range(objective, "maximum", -1, int.MaxValue)))]));
		}
		return new QuestsContent(entries);
	}

	private static MinigameContent ParseMinigame(JsonElement value)
	{
		if (!value.GetProperty("open").GetBoolean())
		{
			// A closed minigame must contain only the open key. For example,
			// {"open":false,"score":0} is rejected.
			if (value.EnumerateObject().Count() != 1)
				throw new InvalidDataException("A closed minigame carries nothing else.");
			return new MinigameContent(false, null, null, 0, null, null, null);
		}
		// Game and phase must both be present and must match a listed entry exactly, letter case
		// included.
		string? game = FrameParsing.Text(value, "game");
		if (game is null || Array.IndexOf(Games, game) < 0)
			throw new InvalidDataException("Unknown minigame.");
		string? phase = FrameParsing.Text(value, "phase");
		if (phase is null || Array.IndexOf(Phases, phase) < 0)
			throw new InvalidDataException("Unknown minigame phase.");
		return new MinigameContent(
			true, game, phase,
			Range(value, "score", 0, 10_000_000),
			Optional(value, "state", 0, 255),
			Optional(value, "level", 0, 5),
			Optional(value, "ammo", 0, int.MaxValue));
	}

	/// <summary>
	/// This is the 64-bit counterpart of Range, for bounds that do not fit an int.
	/// </summary>
	internal static long LongRange(JsonElement entry, string name, long min, long max)
	{
		long value = entry.GetProperty(name).GetInt64();
		return value >= min && value <= max ? value : throw new InvalidDataException($"'{name}' is outside its range.");
	}

	internal static int Range(JsonElement entry, string name, int min, int max)
	{
		// GetInt32 throws InvalidOperationException for a non-number and FormatException for a
		// number that does not fit an int. Parse turns both into InvalidDataException.
		int value = entry.GetProperty(name).GetInt32();
		return value >= min && value <= max ? value : throw new InvalidDataException($"'{name}' is outside its range.");
	}

	/// <summary>
	/// Only a missing key counts as absent. A key present with a JSON null reaches GetInt32, which
	/// throws.
	/// </summary>
	internal static int? Optional(JsonElement entry, string name, int min, int max) =>
		entry.TryGetProperty(name, out var value) ? Range(entry, name, min, max) : null;
}
