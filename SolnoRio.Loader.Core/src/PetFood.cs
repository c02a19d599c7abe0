namespace SolnoRio.Loader.Core;

/// <summary>
/// What a hungry pet is fed, and how its hunger signal is recognised: the premium kibble first,
/// then the two bag kibbles.
/// </summary>
public static class PetFood
{
    /// <summary>The premium kibble, tried first.</summary>
    public const int PremiumVNum = 2663;

    /// <summary>A bag kibble, tried after the premium one.</summary>
    public const int KibbleVNum = 2077;

    /// <summary>The other bag kibble, tried last.</summary>
    public const int TastyKibbleVNum = 2078;

    /// <summary>The effect a pet shows while hungry.</summary>
    public const int HungerEffect = 5003;

    /// <summary>The entity type of a pet.</summary>
    public const int MateType = 2;

    /// <summary>How old a hunger signal may be and still be answered.</summary>
    public const long FreshMs = 30_000;

    private const int MainBag = 1;

    private const int EtcBag = 2;

    /// <summary>
    /// Whether an effect is the given pet's own, fresh hunger signal rather than a look-alike.
    /// </summary>
    public static bool Hungry(EffectSignal signal, int petId)
        => signal.Kind == EffectSignalKind.Announced
           && signal.EntityType == MateType && signal.Effect == HungerEffect
           && signal.EntityId == petId && signal.AgeMs <= FreshMs;

    /// <summary>First owned kibble of the set, looking in the two bags that hold them; premium before the lesser ones.</summary>
    public static ItemEntry? Pick(IReadOnlyList<BagContent> bags, out int bag)
    {
        ArgumentNullException.ThrowIfNull(bags);
        // Food preference outranks bag: premium kibble in the main bag beats plain kibble in the
        // etc bag.
        foreach (var food in Foods)
        {
            // For the same food, the etc bag is searched before the main bag.
            foreach (int type in new[] { EtcBag, MainBag })
            {
                // Only the first content of each type is searched. A missing bag is skipped.
                var content = bags.FirstOrDefault(content => content.Type == type);
                // Entries with a quantity of zero are passed over.
                if (content?.Items.FirstOrDefault(item => item.VNum == food && item.Quantity > 0) is { } found)
                {
                    bag = type;
                    return found;
                }
            }
        }
        // Bag 0 is neither bag type. It goes with a null result when none of the foods is owned.
        bag = 0;
        return null;
    }

    /// <summary>The kibbles a hungry pet may be fed, in order of preference.</summary>
    public static IReadOnlyList<int> Foods { get; } = [PremiumVNum, KibbleVNum, TastyKibbleVNum];
}
