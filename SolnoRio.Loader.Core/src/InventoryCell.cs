using System.Globalization;

namespace SolnoRio.Loader.Core;

/// <summary>
/// One slot of a character's bag on the inventories screen: whose it is, the bag and slot, and the
/// item in it (its amount among it), or null for an empty slot.
/// </summary>
public sealed record InventoryCell(GameClientProcess Client, int Bag, int Slot, ItemEntry? Item)
{
    public int? VNum => Item?.VNum;

    /// <summary>The item's name and amount, and its extras under them; null for an empty slot.</summary>
    public string? Tooltip { get; init; }

    /// <summary>Set while a search runs and this slot does not match it.</summary>
    public bool IsDimmed { get; init; }

    /// <summary>The slot "Move" picked, waiting for the slot to move to.</summary>
    public bool IsPicked { get; init; }

    /// <summary>The slot's number, shown on an empty slot.</summary>
    public string SlotText => Slot.ToString(CultureInfo.InvariantCulture);

    /// <summary>The upgrade, as "+5".</summary>
    public string TopText => Item?.Upgrade is > 0 and var upgrade ? string.Create(CultureInfo.InvariantCulture, $"+{upgrade}") : "";

    /// <summary>The amount of a stack.</summary>
    public string BottomText => Item is { Quantity: > 1 } stack ? stack.Quantity.ToString(CultureInfo.InvariantCulture) : "";
}
