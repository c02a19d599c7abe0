namespace SolnoRio.Loader.Core;

/// <summary>The quests in the character's journal.</summary>
public sealed record QuestsContent(IReadOnlyList<QuestEntry> Quests);
