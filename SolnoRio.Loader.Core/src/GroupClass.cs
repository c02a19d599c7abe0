using System.Collections.Generic;

namespace SolnoRio.Loader.Core
{
    /// <summary>
    /// The class a group is questing on, worked out from the equipment of the
    /// characters in it.
    /// </summary>
    public static class GroupClass
    {
        // BagContent.Type 8: the equipment bag, where the worn gear is kept.
        private const int WornBag = 8;
        private const int Adventurer = 1;

        /// <summary>
        /// Yields one class bit or 0. Masks are anded, so 2|8 from one item and 8|16 from another
        /// leave 8, which is Mage. With no class-naming gear, common stays ~1, which is negative,
        /// so the result is 0.
        /// </summary>
        public static int Of(IReadOnlyList<BagContent> bags, Func<int, int> classMask)
        {
            ArgumentNullException.ThrowIfNull(bags);
            ArgumentNullException.ThrowIfNull(classMask);

            var worn = bags.FirstOrDefault(bag => bag.Type == WornBag)?.Items ?? Array.Empty<ItemEntry>();

            // Anded over the gear that names a class: whatever a class cannot
            // wear rules it out. An alt in his starting clothes earns nothing.
            var common = ~Adventurer;
            foreach (var item in worn)
            {
                var mask = classMask(item.VNum);
                // A mask of 0 names no class; anding it would wipe every class out.
                if (mask != 0) common &= mask;
            }

            // Unknown gear, no named class, two of them left: no settled call,
            // so no class at all rather than a guess.
            return common > 0 && (common & (common - 1)) == 0 ? common : 0;
        }

        /// <summary>
        /// Only single-bit masks have a name; 0 from Of, or any mix, gives an empty string.
        /// </summary>
        public static string Name(int classMask) => classMask switch
        {
            2 => "Swordsman",
            4 => "Archer",
            8 => "Mage",
            16 => "Martial artist",
            _ => string.Empty
        };
    }
}
