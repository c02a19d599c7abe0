namespace SolnoRio.Loader.Core;

/// <summary>
/// What one account last picked on its card: the map, the resistance, the specialist card, the
/// ticked skills with their cooldowns and conditions, the gear sheet, and the mode (or the
/// auto-pilot).
/// </summary>
public sealed record AccountChoice
{
    public int Map { get; init; }

    public int Resistance { get; init; }

    public int Sp { get; init; }

    public IReadOnlyList<int>? Skills { get; init; }

    public IReadOnlyDictionary<int, int>? Cooldowns { get; init; }

    public IReadOnlyDictionary<int, SkillCondition>? Conditions { get; init; }

    public IReadOnlyList<GearSheetEntry>? Gear { get; init; }

    public bool Autopilot { get; init; }

    public string? Mode { get; init; }
}
