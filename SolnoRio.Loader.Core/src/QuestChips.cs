using System.Globalization;
using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Core;

/// <summary>The character's IN-PROGRESS quests as effect chips: what each one
/// wants, how far along it is, and where it stands in its series. The main
/// quest (slot 5) leads, the side quests follow by slot</summary>
public static class QuestChips
{
    /// <summary>The slot the gateway keeps for a character's MAIN (story) quest —
    /// shown first; every other slot is a side quest behind it</summary>
    public const int MainQuestSlot = 5;

    public static IReadOnlyList<EffectChip> From(QuestsContent quests, GameNames? names)
    {
        ArgumentNullException.ThrowIfNull(quests);
        List<EffectChip> chips = [];
        // The main slot sorts first, then the rest by slot: slots 2, 5, 1 come out as 5, 1, 2.
        chips.AddRange(from quest in quests.Quests.OrderBy(quest => quest.Slot == MainQuestSlot ? 0 : 1).ThenBy(quest => quest.Slot)
                       select Chip(quest, names));
        return chips;
    }

    private static EffectChip Chip(QuestEntry quest, GameNames? names)
    {
        string title = names?.Quest(quest.Quest)
            ?? string.Create(CultureInfo.InvariantCulture, $"Quest {quest.Quest}");
        string progress = Progress(quest);
        string summary = Objective(quest, names) ?? title;
        // When there is no counted objective and the quest is unfinished, progress is empty and
        // the target is the summary alone.
        string target = progress.Length == 0 ? summary : $"{summary} {progress}";
        List<string> rows = [title];
        QuestPlace? place = QuestAtlas.Find(quest.Quest);
        if (place is not null)
            rows.Add(string.Create(
                CultureInfo.InvariantCulture,
                $"{place.Category}: quest {place.Order + 1} of {place.Count}"));
        string? description = names?.QuestDescription(quest.Quest);
        if (description is not null && description.Length > 0)
            rows.Add(description); // the journal's own description of the step
        for (int id = 0; id < quest.Objectives.Count; id++)
        {
            QuestObjective objective = quest.Objectives[id];
            // Objectives without a positive maximum are skipped, but numbering keeps the list
            // index, so "Objective 3" can follow "Objective 1".
            if (objective.Maximum <= 0)
                continue;
            rows.Add(string.Create(
                CultureInfo.InvariantCulture,
                $"Objective {id + 1}: {objective.Current} of {objective.Maximum}"));
        }
        QuestDefinition? definition = names?.QuestDefinition(quest.Quest);
        if (definition is not null)
        {
            QuestStep step = QuestPlanner.Next(definition, quest);
            if (step is not null && step.Kind != QuestStepKind.Unsupported)
                rows.Add("Next: " + QuestPlanner.Describe(step, names));
        }

        rows.Add(quest.Finished ? "Objective reached" : "In progress");
        rows.Add(string.Create(
            CultureInfo.InvariantCulture,
            $"Quest {quest.Quest}, slot {quest.Slot}"));
        return new EffectChip(target, string.Join('\n', rows), IsQuest: true);
    }

    /// <summary>The quest's own current target — the next step of its
    /// definition, named where possible; null for a finished quest, an unknown
    /// definition or an unsupported step</summary>
    private static string? Objective(QuestEntry quest, GameNames? names)
    {
        // A null here makes the summary fall back to the quest's name.
        if (quest.Finished || names?.QuestDefinition(quest.Quest) is not { } plan)
            return null;
        QuestStep step = QuestPlanner.Next(plan, quest);
        switch (step.Kind)
        {
            case QuestStepKind.Unsupported:
                return null;
            // Only Goal 13 names its target through the item lookup on Data[1]; when that yields
            // no name, the next case shows the raw number instead.
            case QuestStepKind.TimeSpace when plan.Goal == QuestPlanner.BuildTimeSpace && plan.Data is { Count: >= 2 }
                                              && names.Item(plan.Data[1]) is { } targetMap:
                return targetMap;
            // A TimeSpace step with fewer than two Data entries falls through to the default
            // description.
            case QuestStepKind.TimeSpace when plan.Data is { Count: >= 2 }:
                return string.Create(CultureInfo.InvariantCulture, $"[{step.Count}Niv] Espace-temps n° {plan.Data[1]}");
            case QuestStepKind.Kill:
            case QuestStepKind.Capture:
                return names.MonsterName(step.Target) is { } monster ? monster : QuestPlanner.Describe(step, names);
            case QuestStepKind.Collect:
            case QuestStepKind.CollectFromObject:
            case QuestStepKind.Bring:
                return names.Item(step.Item) is { } item ? item : QuestPlanner.Describe(step, names);
            default:
                return QuestPlanner.Describe(step, names);
        }
    }

    private static string Progress(QuestEntry quest)
    {
        if (quest.Finished)
            return "✓";
        // This follows the same positive-maximum rule as the detail rows, so the chip shows the
        // first counted objective.
        var objective = quest.Objectives.FirstOrDefault(objective => objective.Maximum > 0);
        return objective is null ? string.Empty : string.Create(CultureInfo.InvariantCulture, $"{objective.Current}/{objective.Maximum}");
    }
}
