using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.GameData;
using SolnoRio.Loader.Stubs;
using Xunit;

namespace SolnoRio.Loader.Tests;

/// <summary>The bag panel's tabs and rows, and an account's run statistics between snapshots.</summary>
public class BagAndStatsTests
{
    /// <summary>
    /// Names come from made-up game data in a temporary folder.
    /// </summary>
    static readonly GameNames Names = MadeUpNames();

    static GameNames MadeUpNames()
    {
        var folder = Path.Combine(Path.GetTempPath(), "solnorio-game-" + Guid.NewGuid().ToString("N"));
        GameDataMaker.Make(folder);
        return GameNames.Load(folder);
    }

    static ItemEntry Item(int slot, int vnum, int quantity = 1, int? upgrade = null, int? rare = null, int? stone = null, int? runes = null)
        => new(slot, vnum, quantity, upgrade, rare, stone, runes, 0);

    static BagContent Bag(int type, int slots, params ItemEntry[] items) => new(type, slots, items);

    [Fact]
    public void BagViewAndRunStatisticsGiveTabsRowsAndWhatChangedBetweenTwoSnapshots()
    {
        IReadOnlyList<BagContent> bags =
        [
            Bag(1, 48, Item(5, 2), Item(0, 4, 20)),
            Bag(0, 10, Item(0, 1, upgrade: 7, rare: 5)),
        ];
        // Equipment comes first whatever the list order; counts read as items held over slots.
        Assert.Equal([("Equipment 1/10", false), ("Main 2/48", true)], BagView.Tabs(bags, 1).Select(tab => (tab.Text, tab.IsSelected)));
        // Rows go by slot; a stack of 1 shows no count.
        Assert.Equal(["Healing Herb ×20", "Leather Gloves"], BagView.Rows(bags, 1, null, Names).Select(row => row.Text));
        // The filter matches any part of the name, ignoring case.
        Assert.Equal("Leather Gloves", Assert.Single(BagView.Rows(bags, 1, "GLOVE", Names)).Text);
        // An empty filter is the same as none.
        Assert.Equal("+7, rarity 5", Assert.Single(BagView.Rows(bags, 0, "", Names)).Detail);

        // Starts at 1000 ms, so a snapshot at 3601000 ms shows one hour.
        var stats = new AccountStats(1_000);
        // The first snapshot only takes the baseline.
        Assert.False(stats.SeeBags([Bag(1, 48, Item(0, 4, 10))], "Ana"));
        // Herbs go from 10 to 4 and gloves appear: 6 spent, 1 gained.
        Assert.True(stats.SeeBags([Bag(1, 48, Item(0, 4, 4), Item(1, 2))], "Ana"));
        stats.Died();
        Assert.Equal(
        [
            ("Time", "01:00:00", true), ("Deaths", "1", true), ("Items gained", "1", true), ("Leather Gloves", "×1", false),
            ("Items spent", "6", true), ("Healing Herb", "×6", false),
        ], StatView.Rows(stats, Names, 3_601_000).Select(row => (row.Text, row.Detail, row.IsHeader)));
    }

    [Fact]
    public void AStatsBaselineIsRetakenOnACharacterOrBagSetChangeAndTheListsAreCapped()
    {
        var stats = new AccountStats(0);
        IReadOnlyList<BagContent> first = [Bag(1, 48, Item(0, 4, 10))];
        stats.SeeBags(first, "Ana");
        // The same snapshot is skipped; another character or a new bag only takes a new baseline.
        Assert.False(stats.SeeBags(first, "Ana"));
        Assert.False(stats.SeeBags([Bag(1, 48, Item(0, 4, 1))], "Bo"));
        Assert.False(stats.SeeBags([Bag(1, 48, Item(0, 4, 1)), Bag(2, 48, Item(0, 9, 5))], "Bo"));
        Assert.Equal((0, 0), (stats.GainedCount, stats.SpentCount));

        // A stack of zero counts as one item; the lists keep the twelve biggest, ties by number.
        List<ItemEntry> many = [.. Enumerable.Range(100, 14).Select(vnum => Item(vnum, vnum, vnum == 105 ? 3 : 0))];
        Assert.True(stats.SeeBags([Bag(1, 48, [Item(0, 4, 1), .. many]), Bag(2, 48, Item(0, 9, 5))], "Bo"));
        Assert.Equal(16, stats.GainedCount);
        var gained = stats.Gained(Names);
        Assert.Equal(AccountStats.MaxLines, gained.Count);
        // 105 leads with 3, then ties go by number.
        Assert.Equal([105, 100, 101], gained.Take(3).Select(line => line.VNum));
        // An item with no name shows its number.
        Assert.Equal("Item 105", gained[0].Text);

        stats.Died();
        stats.Reset(10_000);
        // Hours do not wrap at 24, and a time before the start shows zero.
        Assert.Equal((0, 0, "26:00:00", "00:00:00"), (stats.Deaths, stats.GainedCount, stats.Elapsed(10_000 + 26 * 3_600_000L), stats.Elapsed(0)));
        // After Reset the next snapshot is a new baseline.
        Assert.False(stats.SeeBags([Bag(1, 48)], "Bo"));
    }

    [Fact]
    public void APanelOpensTheBagAskedForThenMainThenTheFirstReadAndFindsItemsByNumber()
    {
        IReadOnlyList<BagContent> noMain = [Bag(2, 48, Item(0, 1204), Item(1, 4, rare: -2, stone: 3, runes: 2)), Bag(0, 10), Bag(8, 10)];
        // Asking for the missing main bag, or for type 8, gives 0 here.
        Assert.Equal(0, BagView.Resolve(noMain, 1));
        Assert.Equal(2, BagView.Resolve(noMain, 2));
        Assert.Equal(0, BagView.Resolve(noMain, 8));
        Assert.Equal(1, BagView.Resolve([Bag(1, 48), Bag(3, 48)], 6));
        // With no bags at all the panel still opens main.
        Assert.Equal(1, BagView.Resolve([], 6));
        // The type 8 bag gets no tab.
        Assert.Equal(["Equipment 0/10", "Etc 2/48"], BagView.Tabs(noMain, 0).Select(tab => tab.Text));

        // For an item with no name the filter matches its number.
        Assert.Equal("Item 1204", Assert.Single(BagView.Rows(noMain, 2, "12", Names)).Text);
        // The filter is trimmed; rarity keeps its sign and the stone shows a plus.
        Assert.Equal("rarity -2, stone +3, runes 2", BagView.Rows(noMain, 2, " herb ", Names).Single().Detail);
        // A bag type that is not there gives no rows.
        Assert.Empty(BagView.Rows(noMain, 7, null, Names));
    }
}
