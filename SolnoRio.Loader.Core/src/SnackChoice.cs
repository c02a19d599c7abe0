namespace SolnoRio.Loader.Core;

/// <summary>Whether a snack is food, which works over time and not in a fight, or a potion, which works at once and cools down.</summary>
public enum SnackKind
{
    Food,
    Potion,
}

/// <summary>What a snack restores: its kind and its HP and MP.</summary>
public sealed record SnackRestore(SnackKind Kind, int Hp, int Mp);

/// <summary>The snack to use: its bag, slot and number, and what it restores.</summary>
public sealed record SnackChoice(int Bag, int Slot, int VNum, SnackRestore Restore);
