namespace SolnoRio.Loader.Core;

/// <summary>The series the quests belong to. No series is written down yet.</summary>
public static class QuestAtlas
{
    private static readonly Dictionary<int, QuestPlace> Places = [];

    /// <summary>Where the quest stands in its series; null for a quest of no known series.</summary>
    public static QuestPlace? Find(int quest) => Places.GetValueOrDefault(quest);
}
