namespace SolnoRio.Loader.Core;

/// <summary>
/// When the character rests: HP or MP under these percentages (0 turns a check off), for at most
/// <see cref="MaxSitMs"/> in one sit, with the food and potions of <see cref="Snacks"/> when given.
/// </summary>
public sealed class RestOptions
{
    public const long DefaultMaxSitMs = 120_000;

    public int HpBelow { get; init; }

    public int MpBelow { get; init; }

    public long MaxSitMs { get; init; } = DefaultMaxSitMs;

    public Snacks? Snacks { get; init; }
}
