namespace SolnoRio.Loader.Core;

/// <summary>
/// One item in a bag: its slot (in the worn bag, the equip type it is worn on), item number and
/// quantity, the upgrade, rarity, stone and runes it carries when it has them, and its equip type.
/// </summary>
public sealed record ItemEntry(
    int Slot, int VNum, int Quantity, int? Upgrade, int? Rare, int? Stone, int? Runes, int EquipType);
