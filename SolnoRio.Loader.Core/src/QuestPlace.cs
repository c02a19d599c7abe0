namespace SolnoRio.Loader.Core;

/// <summary>Where a quest stands in its series: the series, its place from 0, and the count of quests in it.</summary>
public sealed record QuestPlace(string Category, int Order, int Count);
