namespace SolnoRio.Loader.Core;

/// <summary>The series the quests belong to. No series is written down yet.</summary>
public static class QuestAtlas
{
    private static readonly Dictionary<int, QuestPlace> Places = [];

    /// <summary>Where the quest stands in its series; null for a quest of no known series.</summary>
    public static QuestPlace? Find(int quest) => Places.GetValueOrDefault(quest);

    /// <summary>The rank a quest takes in the story: its place in its series, or its number for a quest of no known series.</summary>
    public static long StoryRank(int quest) => Find(quest)?.Order ?? quest;
}
