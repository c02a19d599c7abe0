using System.Globalization;
using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Core;

/// <summary>The gloves and boots you use to fight, and the pair that beats each element.</summary>
public static class ResistanceGear
{
    /// <summary>The equipment type and worn slot of gloves.</summary>
    public const int GlovesType = 3;
    /// <summary>The equipment type and worn slot of boots.</summary>
    public const int BootsType = 4;

    /// <summary>Waited between two wears, so the server has taken the first in.</summary>
    private const int StepWaitMs = 700;

    /// <summary>Everything you could pick for <paramref name="wanted"/>: the fight's own element first, then the four elements.</summary>
    public static IReadOnlyList<ResistanceChoice> Choices(int wanted)
    {
        // -1 stands for taking the element from the fight itself.
        var choices = new List<ResistanceChoice>
        {
            new(-1, UiText.T("Auto (the element of the fight)"), wanted == -1),
        };
        choices.AddRange(Enumerable.Range(start: 1, count: 4)
            .Select(element => new ResistanceChoice(element, UiText.T(ElementName(element)), wanted == element)));
        return choices;
    }

    /// <summary>The name an element has in these commands (1..4: fire, water, light, dark).</summary>
    public static string ElementName(int element)
    {
        return element switch
        {
            1 => "Fire",
            2 => "Water",
            3 => "Light",
            4 => "Dark",
            _ => string.Create(CultureInfo.InvariantCulture, $"element {element}"),
        };
    }

    /// <summary>The element of a monster from its card in the game files; zero when the vnum is unknown.</summary>
    public static int ElementOfMonster(GameNames names, int monsterVnum)
    {
        ArgumentNullException.ThrowIfNull(names);
        return names.Monster(monsterVnum)?.Element ?? 0;
    }

    /// <summary>Wear the pair that best resists <paramref name="element"/>, every piece you have that beats what is worn; pieces in <paramref name="keep"/> are left in the bag.</summary>
    public static ActionPlan Plan(IReadOnlyList<BagContent> bags, int element, GameNames names, GearReadings? readings = null,
        IReadOnlyList<ItemEntry>? worn = null, IReadOnlyCollection<int>? keep = null)
    {
        ArgumentNullException.ThrowIfNull(bags);
        ArgumentNullException.ThrowIfNull(names);
        if (element is < 1 or > 4)
        {
            // -1 (the fight's own element) and 0 land here too; callers have to resolve them to
            // 1..4 first.
            return new ActionPlan(Array.Empty<PlanStep>(), "Pick an element from 1 (fire) to 4 (dark).");
        }

        var steps = new List<PlanStep>();
        var beats = false;
        foreach (var slot in new[] { GlovesType, BootsType })
        {
            // The partner passes its own worn list, so the character's worn bag (type 8) is read
            // only when `worn` is null.
            var current = (worn ?? bags.FirstOrDefault(bag => bag.Type == InventoryBoard.WornBag)?.Items)?.FirstOrDefault(item => item.Slot == slot);
            // The worn piece sets the bar to beat. With nothing worn, any piece that resists the
            // element at all scores above (0, 0).
            var worst = current is null ? (Match: 0, Total: 0) : Score(names, readings, InventoryBoard.WornBag, current, slot, element);
            ItemEntry? best = null;
            foreach (var item in bags.FirstOrDefault(bag => bag.Type == 0)?.Items ?? Array.Empty<ItemEntry>())
            {
                var score = Score(names, readings, 0, item, slot, element);
                // Tuples compare Match first, then Total, so (30, 50) beats (30, 40) and (20, 90)
                // loses to (30, 0). Because the test is strict, a tie keeps the worn piece or the
                // earlier bag item.
                if (item.EquipType == slot && (keep is null || !keep.Contains(item.VNum)) && score.CompareTo(worst) > 0)
                {
                    best = item;
                    worst = score;
                }
            }
            // This is true when either slot ends up resisting, whether by the worn piece or a
            // picked one. So a fitting worn pair yields an empty plan with no message.
            beats |= worst.Match > 0;
            if (best is not null)
            {
                var name = names.Item(best.VNum) ?? string.Create(CultureInfo.InvariantCulture, $"item {best.VNum}");
                steps.Add(new PlanStep("wear", $"Wear {name}", NostaleEntity.Player, best.Slot, best.VNum, StepWaitMs));
            }
        }

        return beats
            ? new ActionPlan(steps)
            : new ActionPlan(Array.Empty<PlanStep>(), $"No gloves or boots resist {ElementName(element).ToLowerInvariant()}.");
    }

    /// <summary>What a piece is worth against <paramref name="element"/>, from its resistance read on the run when there is one and the filed amount otherwise.</summary>
    private static (int Match, int Total) Score(GameNames names, GearReadings? readings, int bag, ItemEntry item, int slot, int element)
    {
        var info = names.Gear(item.VNum);
        // A piece filed under another equipment type scores nothing for this slot.
        if (info == null || info.EquipType != slot)
        {
            return (0, 0);
        }
        var res = readings?.For(bag, item) ?? info.Resistance;
        // A piece with no positive resistance to the element scores (0, 0) whatever its total, so
        // it never beats anything.
        return res.For(element) <= 0 ? (0, 0) : (res.For(element), res.Total);
    }
}
