using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SolnoRio.Loader.Core;

/// <summary>
///     Who of a group still has to buy the seeds an entry costs, from the seed stock each member carried last,
///     together with the buy orders still on record and the buys that failed lately.
/// </summary>
public static class TimeSpaceSeeds
{
    /// <summary>The vnum of the seeds counted in the bags.</summary>
    public const int SeedVNum = 1012;

    /// <summary>Seeds one entry costs by default.</summary>
    public const int PerEntry = 5;

    /// <summary>How long a buy order counts for a member.</summary>
    public const long WantedForMs = 120000;

    /// <summary>How long a failed buy option stays off when its member checks again.</summary>
    public const long FailedForMs = 600_000;

    /// <summary>No order is put for an entry cost above this.</summary>
    public const int MaxEntryCost = 99;

    /// <summary>A stock below this counts as lacking seeds.</summary>
    public const int LowStock = 10;

    public const int Restock = 50;

    /// <summary>The seed stock each member carried last.</summary>
    private static readonly ConcurrentDictionary<int, int> Carried = new();

    /// <summary>Who a buy order was put to, with the entry cost it was put for and when.</summary>
    private static readonly ConcurrentDictionary<int, (int Cost, long At)> Wanted = new();

    /// <summary>When a member's buy failed last.</summary>
    private static readonly ConcurrentDictionary<int, long> FailedAt = new();

    /// <summary>Records a buy order for each of the members at the given entry cost.</summary>
    public static void Want(IEnumerable<int> members, int cost, long nowMs)
    {
        ArgumentNullException.ThrowIfNull(members);
        foreach (var character in members)
        {
            // A later order overwrites the cost and restarts the 120000 ms window.
            Wanted[character] = (cost, nowMs);
        }
    }

    /// <summary>The entry cost the member's order was put for, at most <see cref="MaxEntryCost" />, while it is still on record, no buy failed lately and the member's stock is below it; otherwise <c>null</c>.</summary>
    public static int? WantedBy(int character, long nowMs)
    {
        if (!FailedLately(character, nowMs) && Wanted.TryGetValue(character, out var wanted))
        {
            var age = nowMs - wanted.At;
            // An order dated later than nowMs does not count, and neither does one for a member
            // whose bags were never read. Example: ordered at 10000 for cost 5 with a stock of 3,
            // it returns 5 up to 130000 and null from 130001.
            if (age >= 0 && age <= WantedForMs && Of(character) is { } stock && stock < wanted.Cost)
            {
                // The cap applies only to the value returned; the stock is still compared with the
                // uncapped cost, so an order at 150 with a stock of 120 returns 99.
                return Math.Min(wanted.Cost, MaxEntryCost);
            }
        }

        return null;
    }

    /// <summary>Whether the member needs seeds, from the bags it carried last.</summary>
    public static bool Lacks(int character) => Of(character) is < LowStock;

    /// <summary>Records a failed buy and drops the member's order.</summary>
    public static void Failed(int character, long nowMs)
    {
        FailedAt[character] = nowMs;
        // Dropping the order means that once the failure window ends, no buy is asked again until
        // Want is called anew.
        Wanted.TryRemove(character, out _);
    }

    /// <summary>Whether the member's buy failed lately, and should not be asked again yet.</summary>
    public static bool FailedLately(int character, long nowMs)
    {
        if (FailedAt.TryGetValue(character, out var at))
        {
            var age = nowMs - at;
            // The window is inclusive: a failure at 0 still blocks at 600000 ms.
            return age is >= 0 and <= FailedForMs;
        }

        return false;
    }

    /// <summary>Keeps the seed stock the member carries, and says whether it differs from the one kept before.</summary>
    public static bool Note(int character, IReadOnlyList<BagContent> bags)
    {
        ArgumentNullException.ThrowIfNull(bags);
        // Seeds are summed over every bag and stack; with none found a stock of 0 is stored, so
        // the member counts as read.
        var carried = bags.SelectMany(bag => bag.Items).Where(item => item.VNum == SeedVNum).Sum(item => item.Quantity);
        var known = Carried.TryGetValue(character, out var before) && before == carried;
        Carried[character] = carried;
        // The first read of a member always reports a change.
        return !known;
    }

    /// <summary>The seed stock the member carried last, or <c>null</c> before his bags were read at all.</summary>
    public static int? Of(int character) => Carried.TryGetValue(character, out var carried) ? carried : null;

    /// <summary>The members whose bags were read and whose stock is below <paramref name="cost" />, in input order.</summary>
    public static IReadOnlyList<int> Short(IEnumerable<int> members, int cost = PerEntry)
    {
        var result = new List<int>();
        // Unread members are left out, and the comparison is with cost, not LowStock.
        result.AddRange(members.Where(member => Of(member) is { } carried && carried < cost));
        return result;
    }

    /// <summary>Forgets every stock, order and failure recorded.</summary>
    public static void Clear()
    {
        Carried.Clear();
        Wanted.Clear();
        FailedAt.Clear();
    }
}
