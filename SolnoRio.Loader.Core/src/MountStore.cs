namespace SolnoRio.Loader.Core;

/// <summary>Which mount of the main bag goes into the mount inventory next.</summary>
public static class MountStore
{
    /// <summary>
    /// The first mount of the main bag (type 1) not asked for lately, and the slot of the mount
    /// inventory (type 9) it goes to: its first free one when the bags list it, else 0, where the
    /// game puts it in the first free place. Null when none, or the listed inventory is full.
    /// </summary>
    public static (ItemEntry Mount, int KeepSlot)? Next(IReadOnlyList<BagContent> bags, Func<int, bool> isMount,
        Func<int, int, long?> asked, long now)
    {
        ArgumentNullException.ThrowIfNull(bags);
        ArgumentNullException.ThrowIfNull(isMount);
        ArgumentNullException.ThrowIfNull(asked);
        var mount = BagPurge.Items(bags, 1).FirstOrDefault(item => isMount(item.VNum) && !BagPurge.Waiting(asked, 1, item.Slot, now));
        if (mount is null) return null;
        if (bags.All(bag => bag.Type != CharacterSnapshot.MountBag)) return (mount, 0);
        return BagPurge.FreeSlot(bags, CharacterSnapshot.MountBag) is { } free ? (mount, free) : null;
    }
}
