/*
 * Builds StartAct quest steps that open story chapters from a fixed table of chapter starter
 * scripts and minimum levels. After and FirstQuestAfter hard-code three finishing quests to the
 * next chapter and its first quest. Restart and ByLevel pick a chapter number and pass it to
 * Opener, which checks the level and places the step on the first map NpcMaps gives for the
 * starter.
 */
namespace SolnoRio.Loader.Core;

/// <summary>How the hero opens a quest chapter.</summary>
public static class QuestActs
{
    /// <summary>The chapter to open after the given quest, if any.</summary>
    public static QuestStep? After(int quest) => quest switch
    {
        3040 => new QuestStep(
            QuestStepKind.StartAct, 394, -1, 13, new GameData.QuestTarget(88, 0, 0), null),
        3061 => new QuestStep(
            QuestStepKind.StartAct, 394, -1, 14, new GameData.QuestTarget(88, 0, 0), null),
        3075 => new QuestStep(
            QuestStepKind.StartAct, 301, -1, 15, null, null),
        _ => null,
    };

    /// <summary>The opener of the chapter the given quest belongs to.</summary>
    public static QuestStep? Restart(GameData.QuestScriptEntry? quest, int level)
    {
        // A null entry, or one whose Script is 0 or less, gives no step.
        if (quest is not { Script: > 0 }) return null;
        // Script is read as a chapter number: with Next > 0 that chapter is reopened, otherwise
        // the following one, so Script 5 with Next 0 asks for chapter 6.
        return Opener(quest.Next > 0 ? quest.Script : quest.Script + 1, level);
    }

    /// <summary>
    /// Picks the chapter with the highest need the level meets; at level 45 the needs up to 44
    /// qualify, so chapter 10 opens with script 389.
    /// </summary>
    public static QuestStep? ByLevel(int level)
    {
        var chapter = Chapters
            .Where(chapter => chapter.Value.Script > 0 && chapter.Value.Need <= level)
            .OrderByDescending(chapter => chapter.Value.Need)
            .Select(chapter => chapter.Key)
            .FirstOrDefault();
        // FirstOrDefault yields 0 when nothing qualifies, e.g. below level 19, giving null.
        return chapter > 0 ? Opener(chapter, level) : null;
    }

    /// <summary>
    /// Null when the chapter is not in the table or the level is below its need; Count carries the
    /// chapter number, and Place is null when NpcMaps gives no map.
    /// </summary>
    private static QuestStep? Opener(int chapter, int level) =>
        Chapters.TryGetValue(chapter, out var first) && first.Script > 0 && level >= first.Need
            ? new QuestStep(
                QuestStepKind.StartAct,
                first.Script,
                -1,
                chapter,
                NpcMaps.Of(first.Script) is [var map, ..] ? new GameData.QuestTarget(map, 0, 0) : null,
                null)
            : null;

    /// <summary>
    /// Any other quest gives 0.
    /// </summary>
    public static int FirstQuestAfter(int quest) => quest switch
    {
        3040 => 3041,
        3061 => 3062,
        3075 => 3077,
        _ => 0,
    };

    /// <summary>Each chapter's starter and the level it needs.</summary>
    private static readonly Dictionary<int, (int Script, int Need)> Chapters = new()
    {
        [2]  = (331,  19),
        [3]  = (300,  25),
        [4]  = (328,  28),
        [5]  = (300,  31),
        [6]  = (356,  33),
        [7]  = (357,  35),
        [8]  = (356,  39),
        [9]  = (300,  43),
        [10] = (389,  44),
        [11] = (389,  48),
        [12] = (394,  56),
        [13] = (394,  57),
        [14] = (394,  60),
        [15] = (301,  61),
        [16] = (394,  65),
        [17] = (300,  67),
        [18] = (300,  70),
        [19] = (455,  72),
        [20] = (463,  75),
        [21] = (459,  78),
        [22] = (300,  80),
        [23] = (1065, 81),
    };
}
