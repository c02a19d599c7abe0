namespace SolnoRio.Loader.Core;

/// <summary>
/// The food and potions the rest may use, by item number, with what is still working, cooling
/// down or was refused.
/// </summary>
public sealed class Snacks(IReadOnlyDictionary<int, SnackRestore> known)
{
    /// <summary>How long one food works; no other food is eaten meanwhile.</summary>
    public const long FoodWorksMs = 10_000;

    /// <summary>How long after a potion no other potion is drunk.</summary>
    public const long PotionCoolsMs = 2_000;

    /// <summary>How long an item the agent refused is passed over.</summary>
    public const long RefusedMs = 60_000;

    private readonly Dictionary<int, long> _refusedUntil = new();
    private long _workingUntil = long.MinValue / 2;
    private long _coolingUntil = long.MinValue / 2;

    /// <summary>
    /// The first known snack in the main bag, then the etc bag, that restores a vital wanted: a
    /// low one, or while sitting any not full. Food only out of a fight and once the last has
    /// worked; potions once the last has cooled down.
    /// </summary>
    public SnackChoice? Choose(Vital hp, Vital mp, bool hpLow, bool mpLow, IReadOnlyList<BagContent> bags,
        bool fighting, bool sitting, long now)
    {
        ArgumentNullException.ThrowIfNull(hp);
        ArgumentNullException.ThrowIfNull(mp);
        ArgumentNullException.ThrowIfNull(bags);
        var wantHp = hpLow || (sitting && hp.Current < hp.Max);
        var wantMp = mpLow || (sitting && mp.Current < mp.Max);
        foreach (var type in new[] { 1, 2 })
            foreach (var item in (bags.FirstOrDefault(bag => bag.Type == type)?.Items ?? []).OrderBy(item => item.Slot))
                if (item.Quantity > 0 && known.TryGetValue(item.VNum, out var restore)
                    && !(_refusedUntil.TryGetValue(item.VNum, out var until) && now < until)
                    && ((wantHp && restore.Hp > 0) || (wantMp && restore.Mp > 0))
                    && (restore.Kind == SnackKind.Food ? !fighting && now >= _workingUntil : now >= _coolingUntil))
                    return new SnackChoice(type, item.Slot, item.VNum, restore);
        return null;
    }

    /// <summary>Whether the last food still works.</summary>
    public bool Working(long now) => now < _workingUntil;

    /// <summary>How long the last food still works and the last potion still cools down.</summary>
    public (long Working, long Cooling) Coming(long now)
        => (Math.Max(0, _workingUntil - now), Math.Max(0, _coolingUntil - now));

    /// <summary>Starts the work of a food, or the cooldown of a potion, once its use was sent.</summary>
    public void Used(SnackChoice choice, Vital hp, Vital mp, long now)
    {
        ArgumentNullException.ThrowIfNull(choice);
        if (choice.Restore.Kind == SnackKind.Food) _workingUntil = now + FoodWorksMs;
        else _coolingUntil = now + PotionCoolsMs;
    }

    /// <summary>Passes over an item the agent refused for <see cref="RefusedMs"/>.</summary>
    public void Refused(int vnum, long now) => _refusedUntil[vnum] = now + RefusedMs;
}
