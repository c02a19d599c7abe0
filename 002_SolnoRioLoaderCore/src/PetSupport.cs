using System.Globalization;
using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The options the pet support behaviours run under.
/// </summary>
/// <param name="RepeatMs">The gap a repeated order keeps.</param>
/// <param name="Own">Whether the pets' own items are handled.</param>
/// <param name="Kinds">The item kinds the pickup handles.</param>
/// <param name="ExcludeKinds">Whether <paramref name="Kinds"/> names the kinds NOT picked up.</param>
/// <param name="PickedKinds">Reads the kinds already taken this run.</param>
/// <param name="Fights">
/// Whether a monster is confirmed hostile to the player: attack skills are
/// sent only at hostility.
/// </param>
/// <param name="Skills">The skill book over the game data.</param>
/// <param name="Partner">Whether the partner is handled too.</param>
/// <param name="Follows">What the pet follows, or none.</param>
public sealed record PetSupportOptions(
    int RepeatMs = PetSupportOptions.DefaultRepeatMs,
    bool Own = false,
    IReadOnlyList<int>? Kinds = null,
    bool ExcludeKinds = false,
    Func<IReadOnlyList<int>>? PickedKinds = null,
    Func<int, bool>? Fights = null,
    MateSkills? Skills = null,
    bool Partner = true,
    Func<int?>? Follows = null)
{
    /// <summary>How close a stand holds the protected player.</summary>
    public const int StayNear = 3;

    /// <summary>How long the player waits while the pet arrives.</summary>
    public const int MoveWaitMs = 1500;

    /// <summary>The default gap a repeated order keeps.</summary>
    public const int DefaultRepeatMs = 1500;

    /// <summary>The smallest repeat gap allowed.</summary>
    public const int MinRepeatMs = 500;

    /// <summary>These options, refused when the repeat gap is under <see cref="MinRepeatMs"/>.</summary>
    public PetSupportOptions Checked()
    {
        // A gap of 400 ms is refused and one of 500 ms passes.
        if (RepeatMs < MinRepeatMs) {
            throw new ArgumentException(string.Create(
                CultureInfo.InvariantCulture,
                $"The pet cannot be told more often than every {MinRepeatMs} ms."));
        }

        // The same instance comes back, so the check can sit inline where the options are built.
        return this;
    }
}

/// <summary>
/// The skills the pets cast, read from the game data: which skills a
/// monster holds, what a ground or entity skill's range is, and how long
/// a skill's cooldown lasts.
/// </summary>
/// <param name="OfMonster">The skill numbers one monster holds, in dataset order.</param>
/// <param name="GroundRange">The range of a ground-target skill; null marks one that is not.</param>
/// <param name="CooldownMs">The gap between two casts of a skill.</param>
/// <param name="EntityRange">The range of an entity-target skill; null marks one that is not.</param>
public sealed record MateSkills(
    Func<int, IReadOnlyList<int>> OfMonster,
    Func<int, int?> GroundRange,
    Func<int, int> CooldownMs,
    Func<int, int?>? EntityRange = null)
{
    /// <summary>The shortest gap a pet waits between two casts of a skill.</summary>
    public const int MinCooldownMs = 1000;

    /// <summary>The skills of the loaded game.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="names"/> is null.</exception>
    public static MateSkills From(GameNames names)
    {
        ArgumentNullException.ThrowIfNull(names);
        // A skill missing from the game data gets null ranges and a 0 ms cooldown, which WaitMs
        // raises to MinCooldownMs.
        return new MateSkills(
            names.MonsterSkills,
            skill => names.GroundSkills.TryGetValue(skill, out int range) ? range : null,
            skill => names.Cooldowns.GetValueOrDefault(skill),
            skill => names.EntitySkills.TryGetValue(skill, out int range) ? range : null);
    }

    /// <summary>The gap between two casts of the skill, at least <see cref="MinCooldownMs"/>.</summary>
    public int WaitMs(int skill)
    {
        // A 300 ms cooldown waits 1000 ms, a 2500 ms one waits 2500 ms, and an unknown skill waits
        // 1000 ms.
        return Math.Max(MinCooldownMs, CooldownMs(skill));
    }

    /// <summary>
    /// The cell an explicit ground cast is directed to, or null at a
    /// target out of range: a ranged skill is aimed on the target, while
    /// a point-blank one stands on the caster.
    /// </summary>
    public static Position? GroundCell(int range, Position caster, Position target)
    {
        // A range of zero or below always gives the caster's own cell, however far the target
        // stands.
        if (range <= 0) {
            return caster;
        }

        // The larger axis gap counts, so a diagonal step costs one: from (10,10) to (13,12) is 3,
        // so range 3 aims at the target and range 2 gives null.
        int distance = Math.Max(Math.Abs(caster.X - target.X), Math.Abs(caster.Y - target.Y));
        return distance > range ? null : target;
    }
}

/// <summary>
/// The movement state of the pets, kept across runs.
/// </summary>
public sealed class MateMoves
{
    /// <summary>The pair of cells a move is held at, if any.</summary>
    public (Position Held, Position Cell)? HeldAt { get; set; }

    /// <summary>When the last move was sent, in milliseconds.</summary>
    public long LastMoveAtMs { get; set; } = long.MinValue / 2;

    public Position? Cell { get; set; }

    public bool? Sat { get; set; }
}
