namespace SolnoRio.Loader.Core;

/// <summary>The character's specialist cards: the one worn, and those in the equipment bag and the specialist tab.</summary>
public sealed class SpInventory
{
    /// <summary>The equip type, and worn slot, of a specialist card.</summary>
    public const int SpEquipType = 12;

    public SpCard? Worn { get; private init; }

    /// <summary>The cards not worn: the equipment bag's first, then the specialist tab's, each in slot order.</summary>
    public IEnumerable<SpCard> Cards { get; private init; } = [];

    /// <summary>The cards in the bags: worn (type 8), equipment (type 0) and specialist tab (type 6).</summary>
    public static SpInventory From(IReadOnlyList<BagContent> bags)
    {
        ArgumentNullException.ThrowIfNull(bags);
        IEnumerable<ItemEntry> In(int type) => (bags.FirstOrDefault(bag => bag.Type == type)?.Items ?? [])
            .Where(item => item.EquipType == SpEquipType && item.VNum > 0).OrderBy(item => item.Slot);
        var worn = In(8).FirstOrDefault(item => item.Slot == SpEquipType);
        return new SpInventory
        {
            Worn = worn is null ? null : new SpCard(worn.VNum, worn.Upgrade ?? 0, SpPlace.Worn, -1),
            Cards = [.. In(0).Select(item => new SpCard(item.VNum, item.Upgrade ?? 0, SpPlace.Equipment, item.Slot)),
                     .. In(6).Select(item => new SpCard(item.VNum, item.Upgrade ?? 0, SpPlace.Specialist, item.Slot))],
        };
    }
}
