using System.Globalization;

namespace SolnoRio.Loader.Core;

/// <summary>A display line in a run statistics box: a header row or an item row with its count.</summary>
public sealed record StatRow(string Text, string Detail, bool IsHeader = false);

/// <summary>Renders an account's run counters as the automation statistics box.</summary>
public static class StatView
{
    /// <summary>Builds highlight rows where headers mark Time, Deaths, Items gained and Items spent sections.</summary>
    public static IReadOnlyList<StatRow> Rows(AccountStats stats, GameData.GameNames names, long nowMs)
    {
        ArgumentNullException.ThrowIfNull(stats);
        ArgumentNullException.ThrowIfNull(names);
        List<StatRow> rows =
        [
            new StatRow(UiText.T("Time") , stats.Elapsed(nowMs),                                           true),
            new StatRow(UiText.T("Deaths"), stats.Deaths.ToString(CultureInfo.InvariantCulture),           true),
            new StatRow(UiText.T("Items gained"), stats.GainedCount.ToString(CultureInfo.InvariantCulture), true),
        ];
        // Item rows sit directly under their own header. The header count sums every item, so it
        // can exceed the listed rows, which are capped at MaxLines.
        rows.AddRange(stats.Gained(names).Select(line => new StatRow(line.Text, "×" + line.Count.ToString(CultureInfo.InvariantCulture), false)));
        // The spent section must be added after the gained rows to keep the fixed section order.
        rows.Add(new StatRow(UiText.T("Items spent"), stats.SpentCount.ToString(CultureInfo.InvariantCulture), true));
        rows.AddRange(stats.Spent(names).Select(line => new StatRow(line.Text, "×" + line.Count.ToString(CultureInfo.InvariantCulture), false)));
        return rows;
    }
}
