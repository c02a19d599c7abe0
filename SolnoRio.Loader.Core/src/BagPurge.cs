namespace SolnoRio.Loader.Core;

/// <summary>
/// What the bag tidy-up does next: the first leftover to throw away, and the first partner card
/// to move into the specialist tab. A slot asked for less than <see cref="AskAgainMs"/> ago is
/// passed over until the bags show the answer.
/// </summary>
public static class BagPurge
{
    public const long AskAgainMs = 5_000;

    /// <summary>The items thrown away wherever they are found: the purge rules, by item number; none by default.</summary>
    public static IReadOnlySet<int> Leftovers { get; set; } = new HashSet<int>();

    /// <summary>The first leftover in the equipment, main and etc bags (types 0, 1, 2), in slot order.</summary>
    public static (int Bag, ItemEntry Item)? Next(IReadOnlyList<BagContent> bags, Func<int, int, long?> asked, long now)
    {
        ArgumentNullException.ThrowIfNull(bags);
        ArgumentNullException.ThrowIfNull(asked);
        var leftovers = Leftovers;
        foreach (var type in new[] { 0, 1, 2 })
            foreach (var item in Items(bags, type))
                if (leftovers.Contains(item.VNum) && item.Quantity > 0 && !Waiting(asked, type, item.Slot, now))
                    return (type, item);
        return null;
    }

    /// <summary>The first partner card of the equipment bag (type 0) and the first free slot of the specialist tab (type 6) for it.</summary>
    public static (ItemEntry Card, int ToSlot)? NextCard(IReadOnlyList<BagContent> bags, Func<int, bool> isPartnerCard,
        Func<int, int, long?> asked, long now)
    {
        ArgumentNullException.ThrowIfNull(bags);
        ArgumentNullException.ThrowIfNull(isPartnerCard);
        ArgumentNullException.ThrowIfNull(asked);
        var card = Items(bags, 0).FirstOrDefault(item => isPartnerCard(item.VNum) && !Waiting(asked, 0, item.Slot, now));
        return card is not null && FreeSlot(bags, 6) is { } free ? (card, free) : null;
    }

    /// <summary>The bag's items in slot order; none when the bag is not listed.</summary>
    internal static IEnumerable<ItemEntry> Items(IReadOnlyList<BagContent> bags, int type)
        => (bags.FirstOrDefault(bag => bag.Type == type)?.Items ?? []).OrderBy(item => item.Slot);

    /// <summary>The lowest slot of the bag no item holds; null when the bag is full or not listed.</summary>
    internal static int? FreeSlot(IReadOnlyList<BagContent> bags, int type)
    {
        var bag = bags.FirstOrDefault(content => content.Type == type);
        if (bag is null) return null;
        var taken = bag.Items.Select(item => item.Slot).ToHashSet();
        return Enumerable.Range(0, bag.Slots).Cast<int?>().FirstOrDefault(slot => !taken.Contains(slot!.Value));
    }

    internal static bool Waiting(Func<int, int, long?> asked, int bag, int slot, long now)
        => asked(bag, slot) is { } at && now - at < AskAgainMs;
}
