using System.Collections.Generic;

namespace SolnoRio.Loader.Core;

/// <summary>
/// Where a quest item is picked up: the object that gives it and the map that object stands on.
/// </summary>
public sealed record QuestItemSource(int Item, int Object, int Map);

public static class QuestItemSources
{
    private static readonly Dictionary<int, QuestItemSource> Sources = new()
    {
        [1199] = new QuestItemSource(1199, 914, 22)
    };

    /// <summary>
    /// Returns null for any item with no known source. Only item 1199 is listed.
    /// </summary>
    public static QuestItemSource? Of(int item) => Sources.GetValueOrDefault(item);
}
