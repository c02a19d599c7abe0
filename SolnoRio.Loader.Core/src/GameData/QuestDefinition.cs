namespace SolnoRio.Loader.Core.GameData;

/// <summary>
/// A quest from the game's quest table: its goal type, the values of its first data line (and every data line, for
/// quests with several objectives), the level it needs and the place it names, if any.
/// </summary>
public sealed record QuestDefinition(
    int Id,
    int Goal,
    IReadOnlyList<int> Data,
    IReadOnlyList<IReadOnlyList<int>>? DataLines,
    int MinLevel,
    QuestTarget? Target);
