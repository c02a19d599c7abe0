namespace SolnoRio.Loader.Core;

/// <summary>Which acts the item menu lists for a cell, and whether its item may be moved.</summary>
public static class InventoryBoard
{
    /// <summary>The worn bag: what the character has on, each item in the slot of its equip type.</summary>
    public const int WornBag = 8;

    /// <summary>
    /// By the item's bag: a worn item comes off; equipment is worn or dropped; a specialist card or a
    /// costume is kept in its bag, so it is only dropped (moved to the equipment bag, it is worn);
    /// anything else is used, on the character or its pet, or dropped. An empty slot has none.
    /// </summary>
    public static IEnumerable<InventoryAct> Acts(InventoryCell cell) => cell.Item is null
        ? []
        : cell.Bag switch
        {
            WornBag => [InventoryAct.Off],
            0 => [InventoryAct.Wear, InventoryAct.Drop],
            6 or 7 => [InventoryAct.Drop],
            _ => [InventoryAct.Use, InventoryAct.UseOnPet, InventoryAct.Drop],
        };

    /// <summary>An item in a bag moves; a worn one comes off instead.</summary>
    public static bool CanMove(InventoryCell cell) => cell.Item is not null && cell.Bag != WornBag;
}
