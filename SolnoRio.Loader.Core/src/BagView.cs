using System.Globalization;
using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Core;

/// <summary>One bag tab in a loader's bag panel.</summary>
public sealed record BagTab(int Type, string Label, int Used, int Slots, bool IsSelected)
{
    /// <summary>
    /// Reads like "Main 12/48": items held over slots.
    /// </summary>
    public string Text => string.Create(CultureInfo.InvariantCulture, $"{Label} {Used}/{Slots}");
}

/// <summary>An inventory row with the loader's presentation names.</summary>
public sealed record BagRow(ItemEntry Item, string Text, string Detail);

/// <summary>
/// The bag-browser contract: which tabs exist, which are selected by
/// default, and how one bag turns into searchable rows.
/// </summary>
public static class BagView
{
    /// <summary>Bags in client order with their loader-visible labels.</summary>
    public static readonly IReadOnlyList<(int Type, string Label)> Bags =
    [
        (0, "Equipment"),
        (1, "Main"),
        (2, "Etc"),
        (3, "Miniland"),
        (6, "Specialist"),
        (7, "Costume"),
    ];

    /// <summary>The bag a panel falls back to when the requested one was not read.</summary>
    public const int DefaultBag = 1;

    /// <summary>
    /// Tabs follow the order of Bags, not of the input. Bags that were not read get no tab, and
    /// read bags of unlisted types are never shown. Used counts items, not stacks.
    /// </summary>
    public static IReadOnlyList<BagTab> Tabs(IReadOnlyList<BagContent> bags, int selected)
    {
        ArgumentNullException.ThrowIfNull(bags);
        var tabs = new List<BagTab>();
        foreach ((int type, string label) in Bags)
        {
            BagContent? content = bags.FirstOrDefault(bag => bag.Type == type);
            if (content is not null)
            {
                tabs.Add(new BagTab(type, UiText.T(label), content.Items.Count, content.Slots, type == selected));
            }
        }

        return tabs;
    }

    /// <summary>
    /// The requested bag when it was read, then <see cref="DefaultBag"/>, then the first one that was —
    /// an account without a Main bag should open on its first one, not on an empty panel.
    /// </summary>
    public static int Resolve(IReadOnlyList<BagContent> bags, int wanted)
    {
        ArgumentNullException.ThrowIfNull(bags);
        // The wanted bag must be both listed and read. A read but unlisted type would have no tab
        // to select.
        if (Bags.Any(listed => listed.Type == wanted) && bags.Any(bag => bag.Type == wanted))
        {
            return wanted;
        }

        if (bags.Any(bag => bag.Type == DefaultBag))
        {
            return DefaultBag;
        }

        // With bags 0 and 2 read and no Main, this gives 0. If nothing was read, it still returns
        // DefaultBag.
        return Bags.Select(listed => listed.Type).FirstOrDefault(type => bags.Any(bag => bag.Type == type), DefaultBag);
    }

    public static IReadOnlyList<BagRow> Rows(IReadOnlyList<BagContent> bags, int bagType, string? query, GameNames names)
    {
        ArgumentNullException.ThrowIfNull(bags);
        ArgumentNullException.ThrowIfNull(names);
        BagContent? bag = bags.FirstOrDefault(candidate => candidate.Type == bagType);
        if (bag is null)
        {
            return Array.Empty<BagRow>();
        }

        // A null or blank query keeps every row.
        string filter = query?.Trim() ?? string.Empty;
        var rows = new List<BagRow>();
        foreach (ItemEntry item in bag.Items.OrderBy(entry => entry.Slot))
        {
            BagRow row = Row(item, names);
            // Names match case-insensitively in the current culture. The item number matches as a
            // plain substring, so "12" finds 1204.
            if (filter.Length == 0 ||
                row.Text.Contains(filter, StringComparison.CurrentCultureIgnoreCase) ||
                item.VNum.ToString(CultureInfo.InvariantCulture).Contains(filter, StringComparison.Ordinal))
            {
                rows.Add(row);
            }
        }

        return rows;
    }

    public static BagRow Row(ItemEntry item, GameNames names)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(names);
        string name = names.Item(item.VNum) ?? UiText.F("Item {0}", item.VNum);
        // The count is shown only for stacks, as in "Name ×20".
        string text = item.Quantity > 1 ? string.Create(CultureInfo.InvariantCulture, $"{name} ×{item.Quantity}") : name;
        var parts = new List<string>();
        if (item.Upgrade is > 0)
        {
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"+{item.Upgrade}"));
        }

        // Any non-zero rarity is listed, including negative ones.
        if (item.Rare is { } rare && rare != 0)
        {
            parts.Add(UiText.F("rarity {0}", rare));
        }

        if (item.Stone is > 0)
        {
            parts.Add(UiText.F("stone +{0}", item.Stone));
        }

        if (item.Runes is > 0)
        {
            parts.Add(UiText.F("runes {0}", item.Runes));
        }

        // Detail is empty when none of the extras apply, otherwise it reads like "+7, rarity 5".
        return new BagRow(item, text, string.Join(", ", parts));
    }
}
