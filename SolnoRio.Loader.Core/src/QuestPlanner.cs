using System.Globalization;

namespace SolnoRio.Loader.Core;

/// <summary>
/// Turns a quest and the player's progress on it into the one thing to do next.
/// </summary>
/// <remarks>
/// Each goal type reads its values from the quest definition's data; live progress,
/// when the server has reported any, decides how much is still owed.
/// </remarks>
public static class QuestPlanner
{
    // ---- Goals ----------------------------------------------------------------

    /// <summary>Kill: the monster, then how many.</summary>
    private const int Hunt = 1;
    /// <summary>Capture (let go, or kept): each data line names a monster and a count.</summary>
    private const int CaptureLetGo = 5;
    /// <summary>
    /// Handled together with CaptureLetGo by Captured, reading the same line layout.
    /// </summary>
    private const int CaptureKept = 6;
    /// <summary>Collect: the item, then the amount.</summary>
    private const int SpecialCollect = 2;
    /// <summary>Bring: the item, the NPC, then the amount.</summary>
    private const int Brings = 4;
    /// <summary>Talk to an NPC.</summary>
    private const int Dialog1 = 12;
    /// <summary>Bring: the NPC, the item, then the amount.</summary>
    private const int Required = 14;
    /// <summary>Wear an item: the NPC, then the item.</summary>
    private const int Wear = 15;
    /// <summary>Collect: the monster, the item, then the amount.</summary>
    private const int Collect = 17;
    /// <summary>Give gold: the NPC, then the amount in units of <see cref="GoldPerCount"/>.</summary>
    private const int GiveGold = 18;
    /// <summary>Walk to the place the quest names.</summary>
    private const int GoTo = 19;
    /// <summary>Collect from a map object: the object, the item, then the amount.</summary>
    private const int CollectMapEntity = 20;
    /// <summary>Use an item: the item, then what it is used on.</summary>
    private const int Use = 21;
    /// <summary>Talk to an NPC.</summary>
    private const int Dialog2 = 22;
    /// <summary>Inspect: the target, the item, then the amount.</summary>
    private const int Inspect = 24;

    /// <summary>
    /// <c>7</c> — finish a time space; the fourth value, when it is a level
    /// between 1 and 99, is the level the step asks for.
    /// </summary>
    private const int FinishTimeSpace = 7;

    /// <summary>
    /// <c>13</c> — a time space whose second value is an item the quest needs.
    /// </summary>
    public const int BuildTimeSpace = 13;

    // ---- Reward ratio ---------------------------------------------------------

    /// <summary>
    /// The gold a gold-giving quest asks for per unit of its amount.
    /// </summary>
    public const long GoldPerCount = 10000L;

    /// <summary>
    /// Every item the player still has to collect for a quest it holds, plus the
    /// item a time-space quest needs, as item vnums.
    /// </summary>
    public static IReadOnlySet<int> ItemsWanted(
        QuestsContent quests,
        System.Func<int, SolnoRio.Loader.Core.GameData.QuestDefinition?> definitions)
    {
        ArgumentNullException.ThrowIfNull(quests);
        ArgumentNullException.ThrowIfNull(definitions);

        var wanted = new HashSet<int>();
        foreach (var entry in quests.Quests.Where(entry => !entry.Finished))
        {
            var definition = definitions(entry.Quest);
            // A quest with no known definition adds nothing rather than failing.
            if (definition is null) continue;
            // The planner's own decision, from the same record.
            var step = Next(definition, entry);
            // A value of -1 marks no item, so the > 0 test drops steps without one. Only the
            // Collect kind counts here; Bring and CollectFromObject steps add nothing.
            if (step.Kind == QuestStepKind.Collect && step.Item is > 0 and var item)
            {
                wanted.Add(item);
                // A quest adds at most one item this way, and once it does, the time-space check
                // is skipped.
                continue;
            }
            // Next returns a TimeSpace step for this goal, so its item comes only from here, taken
            // from the table whatever the progress.
            if (definition.Goal == BuildTimeSpace
                && definition.Data is { Count: >= 2 } data && data[1] is > 0 and var build)
                wanted.Add(build);
        }
        // Empty when no unfinished quest needs an item.
        return wanted;
    }

    // ---- The planner ----------------------------------------------------------

    /// <summary>
    /// What to do next for one quest, given how far the player has got on it.
    /// </summary>
    public static QuestStep Next(
        SolnoRio.Loader.Core.GameData.QuestDefinition definition, QuestEntry progress,
        // The script beside the quest table: its target stands in when the table names none.
        SolnoRio.Loader.Core.GameData.QuestScriptEntry? script = null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(progress);

        // The destination the script names replaces the table's only when the
        // table names none.
        if (progress.Finished) return new(QuestStepKind.Done, -1, -1, 0);
        var place = definition.Target ?? script?.Target;
        // Objectives with a zero maximum count as unreported. Only this first one feeds Remaining,
        // which never goes below 1, so an objective at 10/10 still asks for one more.
        var first = progress.Objectives.FirstOrDefault(objective => objective.Maximum > 0);
        // A missing index reads as -1. A target or item of -1 means none, and Remaining turns it
        // into a count of 1.
        int Data(int index) => index < definition.Data.Count ? definition.Data[index] : -1;

        // Where the quest itself names no place but the script does, the place is
        // only an arrow to follow.
        QuestStep Located(QuestStep step) =>
            step with { Place = place, OnlyAnArrow = definition.Target is null && place is not null };

        // What is still owed, from the live progress when the server has reported
        // it and from the table when nothing has (a fresh quest, or one this
        // client has not seen progress for).
        int Remaining(int fallback) =>
            first is not null ? Math.Max(first.Maximum - first.Current, 1) : Math.Max(fallback, 1);

        // Wear, CollectMapEntity, Use and Inspect skip Located, so they carry no place. GoTo does
        // not go through Located either, so it never sets OnlyAnArrow. For gold, a Data(1) of 5
        // asks 5 × 10000 = 50000 gold, and a missing value asks 10000. A FinishTimeSpace level
        // outside 1 to 99 falls back to MinLevel.
        return definition.Goal switch
        {
            Hunt => Located(Step(QuestStepKind.Kill, Data(0), -1, Remaining(Data(1)))),
            CaptureLetGo or CaptureKept => Located(Captured(definition, progress)),
            SpecialCollect => Located(Step(QuestStepKind.Collect, -1, Data(0), Remaining(Data(1)))),
            Brings => Located(Step(QuestStepKind.Bring, Data(1), Data(0), Remaining(Data(2)))) with
            {
                Items = Owed(definition, progress, item: 0),
            },
            // One talk.
            Dialog1 or Dialog2 =>
                Located(Step(QuestStepKind.Talk, Data(0), -1, 1)),
            GiveGold => Located(Step(QuestStepKind.Talk, Data(0), -1, 1)) with
            {
                Gold = Math.Max(Data(1), 1) * GoldPerCount,
            },
            Required => Located(Step(QuestStepKind.Bring, Data(0), Data(1), Remaining(Data(2)))) with
            {
                Items = Owed(definition, progress, item: 1),
            },
            Wear => Step(QuestStepKind.Wear, Data(0), Data(1), 1),
            Collect => Located(Step(QuestStepKind.Collect, Data(0), Data(1), Remaining(Data(2)))),
            // The objective is a destination, so walking there IS the quest.
            GoTo => place is not null
                ? new(QuestStepKind.GoTo, -1, -1, 1, place)
                : Unsupported("the quest names no place"),
            CollectMapEntity =>
                Step(QuestStepKind.CollectFromObject, Data(0), Data(1), Remaining(Data(2))),
            Use =>
                Step(QuestStepKind.Use, Data(1), Data(0), 1),
            Inspect => Step(QuestStepKind.Inspect, Data(0), Data(1), Remaining(Data(2))),
            // Finish a time space: the count carries the level the step asks for.
            FinishTimeSpace or BuildTimeSpace => new(QuestStepKind.TimeSpace, Data(0), -1,
                definition.Goal == FinishTimeSpace && Data(3) is >= 1 and <= 99 ? Data(3) : definition.MinLevel,
                place ?? (QuestTimeSpaces.MapOf(definition.Id) is { } spot
                    ? new SolnoRio.Loader.Core.GameData.QuestTarget(spot, 0, 0) : null)),
            // Raids.
            3 or 11 or 25 => Unsupported("raid quests wait for their engine"),
            _ => Unsupported(string.Create(CultureInfo.InvariantCulture, $"goal type {definition.Goal} is not automated")),
        };
    }

    // ---- Re-reading the quest ---------------------------------------------

    /// <summary>
    /// Reads a quest step to the player: the objective with its names resolved
    /// where they can be.
    /// </summary>
    /// <remarks>
    /// A name this method cannot resolve falls back to its number, so an
    /// unrecognised entry never reads as an invented instruction.
    /// </remarks>
    public static string Describe(QuestStep step, SolnoRio.Loader.Core.GameData.GameNames? names)
    {
        ArgumentNullException.ThrowIfNull(step);
        switch (step.Kind)
        {
            case QuestStepKind.Kill:
                return string.Create(CultureInfo.InvariantCulture, $"Kill {step.Count} × {MonsterName(step.Target, names)}");
            case QuestStepKind.Capture:
                return string.Create(CultureInfo.InvariantCulture, $"Capture {step.Count} × {MonsterName(step.Target, names)}");
            // Only GiveGold sets Gold, so a positive amount marks a handover.
            case QuestStepKind.Talk:
                // A handover names its amount.
                return step.Gold > 0
                    ? string.Create(CultureInfo.InvariantCulture, $"Give {step.Gold:N0} gold to {NpcName(step.Target, names)}")
                    : $"Talk to {NpcName(step.Target, names)}";
            case QuestStepKind.GoTo:
                return step.Place is { } place
                    ? string.Create(CultureInfo.InvariantCulture, $"Go to {names?.Map(place.Map) ?? $"map {place.Map}"} ({place.X}, {place.Y})")
                    : "Go to the place the quest names";
            case QuestStepKind.Collect:
            case QuestStepKind.CollectFromObject:
                // Collect and CollectFromObject share this wording. A target of -1, as
                // SpecialCollect gives, leaves the source out.
                return string.Create(CultureInfo.InvariantCulture, $"Collect {step.Count} × {ItemName(step.Item, names)}")
                    + (step.Target > 0 ? $" (from {MonsterName(step.Target, names)})" : string.Empty);
            case QuestStepKind.Bring:
                return string.Create(CultureInfo.InvariantCulture, $"Bring {step.Count} × {ItemName(step.Item, names)} to {NpcName(step.Target, names)}");
            case QuestStepKind.Wear:
                return $"Wear {ItemName(step.Item, names)}, then talk to {NpcName(step.Target, names)}";
            case QuestStepKind.Use:
                // A target of 0 or -1 drops the "on" part.
                return step.Target > 0
                    ? $"Use {ItemName(step.Item, names)} on {MonsterName(step.Target, names)}"
                    : $"Use {ItemName(step.Item, names)}";
            case QuestStepKind.Inspect:
                // Only the target is named; the step's item and count are not read.
                return $"Inspect {MonsterName(step.Target, names)}";
            case QuestStepKind.TimeSpace:
                // Count holds a level here, so it is not shown as an amount.
                return string.Create(CultureInfo.InvariantCulture, $"Finish time-space {step.Target}") + (step.Place is { } spot
                    ? " on " + (names?.Map(spot.Map) ?? string.Create(CultureInfo.InvariantCulture, $"map {spot.Map}")) : string.Empty);
            case QuestStepKind.StartAct:
                return $"Start the next act with {NpcName(step.Target, names)}";
            case QuestStepKind.Done:
                return "Objective reached: hand the quest in";
            default:
                // Unsupported steps, and any kind without a case, show their reason.
                return $"Not automated: {step.Reason}";
        }
    }

    /// <summary>
    /// The skills that capture a monster.
    /// </summary>
    public static IReadOnlySet<int> CaptureSkills { get; } = new HashSet<int> { 209, 235, 236, 237, 1565 };

    private static QuestStep Step(
        QuestStepKind kind, int target, int item, int count) =>
        new(kind, target, item, count);

    private static QuestStep Captured(
        SolnoRio.Loader.Core.GameData.QuestDefinition definition, QuestEntry progress)
    {
        // The first of the definition's objective lines that is not yet done:
        // index-paired with the progress the server reports — an entry whose index
        // has not come back yet counts from the line's own total.
        var lines = definition.DataLines is { Count: > 0 } handwritten ? handwritten : new[] { definition.Data };
        for (var line = 0; line < lines.Count; line++)
        {
            var objective = line < progress.Objectives.Count ? progress.Objectives[line] : null;
            // Lines shorter than two values, or naming no monster, are skipped rather than ending
            // the search.
            if (lines[line] is not [var species, var lineTotal, ..] || species <= 0) continue;
            // A line already done is skipped. An objective with a zero maximum counts as
            // unreported.
            if (objective?.Maximum is > 0 && objective.Current >= objective.Maximum) continue;
            // A line with total 5 and progress 2/5 asks for 3; with no progress it asks for 5, and
            // a total of 0 still asks for 1. Done lines were skipped above, so the live count is
            // at least 1.
            var count = objective is { Maximum: > 0 } taken
                ? taken.Maximum - taken.Current : Math.Max(lineTotal, 1);
            return Step(QuestStepKind.Capture, species, -1, count);
        }
        // When every line is done or unusable, the result is Unsupported, not Done.
        return Unsupported("the capture quest names no monster left to capture");
    }

    /// <summary>
    /// The <see cref="QuestItemNeed"/>s the quest's item-bearing lines still owe:
    /// the item at <paramref name="item"/> in each line, and the count still
    /// missing — the line's total while the server has reported no progress for it.
    /// </summary>
    private static IReadOnlyList<QuestItemNeed> Owed(
        SolnoRio.Loader.Core.GameData.QuestDefinition definition, QuestEntry progress, int item)
    {
        var wanted = new List<QuestItemNeed>();
        // With no hand-written lines, the single Data row stands in as line 0.
        var lines = definition.DataLines is { Count: > 0 } handwritten ? handwritten : new[] { definition.Data };
        for (var line = 0; line < lines.Count; line++)
        {
            var data = lines[line];
            // Skips lines too short to hold the item index, or naming no item.
            if (data.Count <= item || data[item] <= 0) continue;
            // Index-paired by position, like Captured; a line with no reported
            // progress owes its whole total.
            var total = data.Count > 2 ? Math.Max(data[2], 1) : 1;
            // For example, a line [7, 30, 4] read with item 1 and progress 1/4 owes 3 of item 30.
            if (line < progress.Objectives.Count && progress.Objectives[line] is { Maximum: > 0 } objective)
                total = objective.Maximum - objective.Current;
            // A line already met (0) or over-met (negative) is dropped.
            if (total > 0) wanted.Add(new(data[item], total));
        }
        return wanted;
    }

    /// <summary>
    /// Has a count of 0 and no target or item; Describe reads only the reason.
    /// </summary>
    private static QuestStep Unsupported(string reason) => new(QuestStepKind.Unsupported, -1, -1, 0, Reason: reason);

    // ---- Display resolution -----------------------------------------------
    private static string MonsterName(int vnum, SolnoRio.Loader.Core.GameData.GameNames? names) =>
        names?.MonsterName(vnum) ?? string.Create(CultureInfo.InvariantCulture, $"monster {vnum}");
    /// <summary>
    /// NPCs are looked up through the monster names; only the fallback wording differs.
    /// </summary>
    private static string NpcName(int vnum, SolnoRio.Loader.Core.GameData.GameNames? names) =>
        names?.MonsterName(vnum) ?? string.Create(CultureInfo.InvariantCulture, $"NPC {vnum}");
    private static string ItemName(int vnum, SolnoRio.Loader.Core.GameData.GameNames? names) =>
        names?.Item(vnum) ?? string.Create(CultureInfo.InvariantCulture, $"item {vnum}");
}
