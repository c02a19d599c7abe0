using System.Globalization;
using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Core;

/// <summary>An item total and its display name.</summary>
public sealed record StatLine(int VNum, string Text, int Count);

/// <summary>One account's run counters.</summary>
public sealed class AccountStats
{
    public const int MaxLines = 12;

    private readonly Dictionary<int, int> _gained = new();
    private readonly Dictionary<int, int> _spent = new();
    private Dictionary<int, int>? _totals;
    private IReadOnlyList<BagContent>? _lastBags;
    private string? _character;
    private int[] _bagTypes = [];

    public AccountStats(long nowMs) => StartedAtMs = nowMs;

    public long StartedAtMs { get; private set; }

    public int Deaths { get; private set; }

    public int GainedCount => _gained.Values.Sum();

    public int SpentCount => _spent.Values.Sum();

    public void Died() => Deaths++;

    public void Reset(long nowMs)
    {
        StartedAtMs = nowMs;
        Deaths = 0;
        _gained.Clear();
        _spent.Clear();
        // With no baseline, the next snapshot only seeds the totals, even for the same character.
        _totals = null;
        _bagTypes = [];
        _lastBags = null;
    }

    /// <summary>
    /// Folds a fresh snapshot into the run totals: stacks appearing count as gains, disappearing as spends. The
    /// first snapshot only seeds the baseline, so already-carried items are not reported as loot. The same bag set
    /// and the same character are then skipped wholesale by identity: nothing can have moved.
    /// </summary>
    /// <param name="character">
    /// The snapshot's logged-in character. The baseline never survives a character switch: a new character's
    /// bags are that character's own, so they are not diffed against another's totals.
    /// </param>
    public bool SeeBags(IReadOnlyList<BagContent> bags, string? character = null)
    {
        ArgumentNullException.ThrowIfNull(bags);

        // Skips identical snapshots before any allocation: the bag and count arrays below are needed only to
        // compare snapshots.
        if (ReferenceEquals(bags, _lastBags) && character == _character)
        {
            return false;
        }
        // This has to be read before _character is overwritten below, or a character switch would
        // go unnoticed.
        bool sameCharacter = character == _character;
        _lastBags = bags;
        _character = character;

        // The bag types are sorted so that the order of bags within a snapshot never makes two
        // equal bag sets compare as different.
        int[] bagTypes = [.. bags.Select(bag => bag.Type).Order()];
        Dictionary<int, int> totals = [];
        foreach (ItemEntry item in bags.SelectMany(bag => bag.Items))
        {
            // A stack whose quantity is zero or less still counts as one item. For example,
            // quantities 0 and 5 of the same vnum give a total of 6.
            totals[item.VNum] = totals.GetValueOrDefault(item.VNum) + Math.Max(item.Quantity, 1);
        }

        // A bag-set change (level-up expansion) or a character switch re-takes the baseline instead of diffing:
        // otherwise every freshly unlocked slot, or the whole outgoing loadout, would count as gains.
        if (_totals is null || !sameCharacter || !_bagTypes.AsSpan().SequenceEqual(bagTypes))
        {
            _totals = totals;
            _bagTypes = bagTypes;
            return false;
        }

        bool changed = false;
        // The union also covers vnums present on only one side. Old {7:10} and new {7:4, 9:1} add
        // 6 to spent for 7 and 1 to gained for 9.
        foreach (int vnum in totals.Keys.Union(_totals.Keys))
        {
            int delta = totals.GetValueOrDefault(vnum) - _totals.GetValueOrDefault(vnum);
            if (delta == 0)
            {
                continue;
            }

            Dictionary<int, int> ledger = delta > 0 ? _gained : _spent;
            ledger[vnum] = ledger.GetValueOrDefault(vnum) + Math.Abs(delta);
            changed = true;
        }
        // Later snapshots are diffed against this one. The bag types are left as they are because
        // they matched.
        _totals = totals;
        return changed;
    }

    /// <summary>Largest loot lines, biggest counts first, named from the item catalog.</summary>
    public IReadOnlyList<StatLine> Gained(GameNames names) => Lines(_gained, names);

    public IReadOnlyList<StatLine> Spent(GameNames names) => Lines(_spent, names);

    public string Elapsed(long nowMs)
    {
        // The clamp shows 00:00:00 when the clock is before the start. Hours come from TotalHours,
        // so 26 hours shows as 26:00:00 rather than wrapping.
        TimeSpan span = TimeSpan.FromMilliseconds(Math.Max(0, nowMs - StartedAtMs));
        return string.Create(CultureInfo.InvariantCulture, $"{(int)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}");
    }

    /// <summary>
    /// Ties sort by vnum so the row order stays stable between refreshes. The header totals still
    /// count everything past MaxLines.
    /// </summary>
    private static StatLine[] Lines(Dictionary<int, int> counts, GameNames names) => counts
        .OrderByDescending(pair => pair.Value)
        .ThenBy(pair => pair.Key)
        .Take(MaxLines)
        .Select(pair => new StatLine(pair.Key, names.Item(pair.Key) ?? string.Create(CultureInfo.InvariantCulture, $"Item {pair.Key}"), pair.Value))
        .ToArray();
}
