using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The worn amulet, as the overview shows it - a pure read over the equipment this character is sent.
/// </summary>
/// <remarks>
/// <em>The amulet place</em> is slot 11 of the equipment bag, type 8.
/// </remarks>
public static class WornAmulet
{
    /// <summary>The amulet place's slot in the equipment bag.</summary>
    public const int EquipType = 11;

    /// <summary>
    /// The chip for whatever is worn in the amulet place, read on every refresh - never cached.
    /// </summary>
    /// <param name="bags">All bags; only the equipment bag - type 8 - is read.</param>
    /// <param name="names">For a game with one to say <em>which</em> item - absent, the chip reads "item" and its number.</param>
    /// <returns>The amulet's chip; empty when nothing is worn there.</returns>
    public static IReadOnlyList<EffectChip> Chips(IReadOnlyList<BagContent> bags, GameNames? names = null)
    {
        ArgumentNullException.ThrowIfNull(bags);
        // Only type 8 is read. A slot 11 in any other bag is not the amulet place.
        foreach (BagContent bag in bags.Where(candidate => candidate.Type is 8))
        {
            // The first matching entry wins and returns at once. A VNum of 0 or below counts as
            // nothing worn.
            foreach (ItemEntry entry in bag.Items.Where(entry => entry.Slot is EquipType && entry.VNum > 0))
            {
                // When there is no names table, or the lookup returns null, the title reads "item
                // 1234" for VNum 1234.
                string title = names?.Item(entry.VNum)
                    ?? string.Create(CultureInfo.InvariantCulture, $"item {entry.VNum}");
                return [new EffectChip(title, "Worn in the amulet place\n" + title + "\nItem "
                    + entry.VNum.ToString(CultureInfo.InvariantCulture), false, true, false)];
            }
        }

        return [];
    }
}
