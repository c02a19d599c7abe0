/*
 * Persisted sheet row: one piece's resistance, equip type and read date.
 */
using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Core;

public sealed record GearSheetEntry(
    int VNum, int? Rare, int? Upgrade, int EquipType, GearResistance Resistance, DateOnly ReadOn = default);
