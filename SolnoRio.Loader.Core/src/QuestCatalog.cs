using System.Collections.Generic;

namespace SolnoRio.Loader.Core;

/// <summary>One step of a quest: what to do, with whom or what, and where.</summary>
public sealed record QuestStep(
    QuestStepKind Kind,
    int Target,
    int Item,
    int Count,
    GameData.QuestTarget? Place = null,
    string? Reason = null)
{
    public bool OnlyAnArrow { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a step without items never holds null.
    /// </summary>
    public IReadOnlyList<QuestItemNeed> Items { get; init; } = Array.Empty<QuestItemNeed>();

    public long Gold { get; init; }
}

public sealed record QuestItemNeed(int Item, int Count);
