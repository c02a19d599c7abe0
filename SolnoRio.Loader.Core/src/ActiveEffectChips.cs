using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Core;

/// <summary>One line of the active-effects card.</summary>
/// <param name="Text">What is shown: the name and the countdown.</param>
/// <param name="Tip">The fuller text behind it: meaning, caster, server time left.</param>
/// <param name="IsQuest">True for the two quest summons, shown richer than the buffs.</param>
/// <param name="IsAmulet">True when the effect is a pendant's aura, button and all.</param>
/// <param name="IsRefusal">True for a messages-tab line that is the client saying no, shown at the foot of the timeline.</param>
public sealed record EffectChip(string Text, string Tip, bool IsQuest = false, bool IsAmulet = false, bool IsRefusal = false);

/// <summary>
/// Turns the game's announced effects into what the active-effects card shows.
///
/// The countdown comes from the message and is ticked down between it, and a visual effect is a
/// state without one: shown, not stopped.
/// </summary>
public static class ActiveEffectChips
{
    /// <summary>The current effects, omitting any whose countdown has run out.</summary>
    public static IReadOnlyList<EffectChip> From(EffectsContent effects, long ageMs, GameNames? names = null)
    {
        ArgumentNullException.ThrowIfNull(effects);

        var chips = new List<EffectChip>();

        foreach (var effect in effects.Effects)
        {
            // Only the "bf" source counts as a buff; any other source is shown as a visual effect.
            var kind = effect.Source == "bf"
                ? FormattableString.Invariant($"buff, caster level {effect.Level}")
                : "visual effect";
            var name = names?.Effect(effect.Card);
            var label = name ?? FormattableString.Invariant($"#{effect.Card}");

            // An effect with no duration is always listed, however old the message is.
            if (effect.DurationTenths == 0)
            {
                chips.Add(new EffectChip(label, Tip(effect, kind, name, names?.EffectDescription(effect.Card), "no countdown")));
                continue;
            }

            // The message's age is subtracted from the announced time left. A negative age counts
            // as zero, so it never adds time.
            var remaining = effect.RemainingMs - Math.Max(0L, ageMs);

            // A countdown that is exactly zero is dropped along with the expired ones.
            if (remaining > 0)
            {
                // The duration is in tenths of a second. 3000 tenths is 300000 ms, shown as "5 min
                // 00 s"; the long keeps the multiplication from overflowing.
                chips.Add(new EffectChip(label + ' ' + Short(remaining), Tip(effect, kind, name, names?.EffectDescription(effect.Card), Long(remaining) + " left of " + Long(effect.DurationTenths * 100L))));
            }
        }

        return chips;
    }

    // The name leads - it is the only thing that makes the tips of one kind distinguishable - and
    // the meaning follows when the client carries one for the card. Without a name the card still
    // says what it is, the way the game does.
    private static string Tip(EffectEntry effect, string kind, string? name, string? description, string time) =>
        name is null
            ? FormattableString.Invariant($"Effect card {effect.Card} ({kind}): {time}")
            : string.Join('\n', new[] { name, description, char.ToUpperInvariant(time[0]) + time[1..], FormattableString.Invariant($"Effect card {effect.Card} ({kind})") }.Where(part => !string.IsNullOrEmpty(part)));

    /// <summary>A countdown an eight-hour buff fits in, with room left for the name.</summary>
    public static string Short(long ms) => ms switch
    {
        >= 3600000 => FormattableString.Invariant($"{ms / 3600000}h"),
        >= 60000 => FormattableString.Invariant($"{ms / 60000}m"),
        _ => FormattableString.Invariant($"{Math.Max(1, ms / 1000)}s")
    };

    /// <summary>
    /// Hours are truncated and keep counting past a day. 5400000 ms is "1 h 30 min", 93600000 ms is
    /// "26 h 00 min".
    /// </summary>
    private static string Long(long ms)
    {
        var span = TimeSpan.FromMilliseconds(ms);

        return span.TotalHours >= 1
            ? FormattableString.Invariant($"{(int)span.TotalHours} h {span.Minutes:00} min")
            : FormattableString.Invariant($"{span.Minutes} min {span.Seconds:00} s");
    }
}
