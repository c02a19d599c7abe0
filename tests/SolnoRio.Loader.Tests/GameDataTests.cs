/*
 * Tests the game data readers against a made-up game folder that GameDataMaker writes fresh for
 * each use. The tests cover name lookups and searches, the item, monster, skill, effect and quest
 * tables, the item icon archive and its Avalonia converter, and the shipped schedule and monster
 * resources. Several tests damage bytes in a copy of an archive or a written file. They check that
 * the readers then throw InvalidDataException, return null for just the broken entry, or fall back
 * to GameNames.Empty with a log line. ItemIconConverter.Names is static, so the converter test
 * sets it and restores GameNames.Empty in a finally.
 */
using System.Buffers.Binary;
using System.Globalization;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SolnoRio.Loader.Converters;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.GameData;
using SolnoRio.Loader.Stubs;
using Xunit;

namespace SolnoRio.Loader.Tests;

/// <summary>The game's names, tables and icons, read from the made-up game folder that stubs/GameDataMaker writes.</summary>
public class GameDataTests
{
    /// <summary>A fresh made-up game folder.</summary>
    static string MadeUpFolder()
    {
        // A new GUID folder per call, so tests that damage files never share a folder.
        var folder = Path.Combine(Path.GetTempPath(), "solnorio-game-" + Guid.NewGuid().ToString("N"));
        GameDataMaker.Make(folder);
        return folder;
    }

    /// <summary>
    /// Both the icon tests and the damage tests rewrite this file in place, which is why each takes
    /// its own made-up folder.
    /// </summary>
    static string Icons(string folder) => Path.Combine(folder, "NostaleData", "NSipData.NOS");

    /// <summary>The offset of the archive's <paramref name="entry"/>th icon, from its index.</summary>
    static int IconOffset(byte[] archive, int entry) => BinaryPrimitives.ReadInt32LittleEndian(archive.AsSpan(0x15 + entry * 8 + 4));

    [Fact]
    public void NamesNameAndFindItemsMapsMonstersAndSkills()
    {
        var names = GameNames.Load(MadeUpFolder());

        Assert.Equal("Wooden Sword", names.Item(1));
        Assert.Equal("Green Meadow", names.Map(2));
        Assert.Equal("Meadow Toad", names.MonsterName(100));
        Assert.Equal("Village Elder", names.MonsterName(300));

        // Part of a name, in any case, gives the matches by number, at most the limit; a blank query finds nothing.
        Assert.Equal([new NamedNumber(200, "Tongue Lash")], names.SearchSkillNames("TONGUE", 8));
        // "glove" in lowercase still matches the plural, capitalised name.
        Assert.Equal([new NamedNumber(2, "Leather Gloves")], names.SearchItemNames("glove", 8));
        // Both words must sit in the names found, and matches come back ordered by number.
        Assert.Equal([101, 102], names.SearchMonsterNames("mine BAT", 8).Select(found => found.Number));
        // The limit of 2 cuts the matches for "e" to the first two map numbers.
        Assert.Equal([1, 2], names.SearchMapNames("e", 2).Select(found => found.Number));
        Assert.Empty(names.SearchMapNames("  ", 8));
        Assert.Empty(names.SearchItemNames("dragon", 8));

        Assert.Null(names.Item(9999));
        Assert.Null(names.Map(99));
        Assert.Null(names.MonsterName(9));
        Assert.Null(names.Monster(9));

        var bare = Path.Combine(Path.GetTempPath(), "solnorio-bare-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(bare);
        // The shared Empty instance itself is returned, not a new empty one, when the folder has
        // no game data.
        Assert.Same(GameNames.Empty, GameNames.Load(bare));
        // The log line carries the folder under the field Folder, which the test matches against
        // the bare path.
        Assert.Contains(TestSetup.LogLines("game-data.missing"),
            line => line.GetProperty("fields").GetProperty("Folder").GetString() == bare);
        Assert.Null(GameNames.Empty.Item(1));
    }

    [Fact]
    public void TablesGiveGearFairiesMonstersSkillsEffectsAndQuests()
    {
        var names = GameNames.Load(MadeUpFolder());

        // Only the equipment bag's items are gear; only an item with an element is a fairy.
        Assert.Equal(new GearInfo(3, new GearResistance(10, 5, 0, 3)), names.Gear(2));
        // Item 4 is not in the equipment bag, so it gives no gear.
        Assert.Null(names.Gear(4));
        Assert.Equal(new FairyInfo(1, 30), names.Fairy(3));
        Assert.Null(names.Fairy(2));

        Assert.Equal(new MonsterElement(4, 20, IsBoss: false, Level: 30), names.Monster(101));
        Assert.True(names.Monster(102)!.IsBoss);
        // Monster 100 lists skills 200 and 201, while monster 101 has none.
        Assert.Equal([200, 201], names.MonsterSkills(100));
        Assert.Empty(names.MonsterSkills(101));
        Assert.Equal(3, names.EntitySkills[200]);
        Assert.Equal(4, names.GroundSkills[201]);
        // Skill 200 is in the entity table but not the ground table, so the two tables are kept
        // apart.
        Assert.False(names.GroundSkills.ContainsKey(200));
        Assert.Equal(6000, names.Cooldowns[201]);

        Assert.Equal("Strength Up", names.Effect(500));
        Assert.Equal("Attack rises by 10.", names.EffectDescription(500));
        Assert.Equal("The Toad Problem", names.Quest(1000));
        Assert.Equal("Tell the elder the meadow is quiet.", names.QuestDescription(1001));
        // Quest 1002 has a definition but no description.
        Assert.Null(names.QuestDescription(1002));

        var hunt = names.QuestDefinition(1000)!;
        Assert.Equal((1000, 1, 3), (hunt.Id, hunt.Goal, hunt.MinLevel));
        Assert.Equal([100, 5, -1, -1], hunt.Data);
        Assert.Null(hunt.Target);
        Assert.Equal(new QuestTarget(1, 8, 9), names.QuestDefinition(1001)!.Target);
        var capture = names.QuestDefinition(1002)!;
        // The capture quest has several data lines, while the hunt quest above has one Data line
        // and no target.
        Assert.Equal([[100, 2, -1, -1], [101, 1, -1, -1]], capture.DataLines!.Select(line => line.ToArray()));
        // Item number 1 is not a quest, so no definition comes back.
        Assert.Null(names.QuestDefinition(1));

        // The script's target, talks and following quest for the quest it names.
        Assert.Equal(new QuestScriptEntry(new QuestTarget(2, 10, 12), 300, 1001, 1, 300), names.QuestScript(1000));
    }

    [Fact]
    public void IconArchiveGivesThePixelsAndNullForADamagedEntry()
    {
        var path = Icons(MadeUpFolder());
        var icons = ItemIconArchive.Open(path);

        var icon = icons.Read(10)!;
        // The icon is 2 by 2, so its Bgra array below holds 16 bytes, four per pixel.
        Assert.Equal((2, 2), (icon.Width, icon.Height));
        // Red, green, blue, then white at half alpha, each channel widened from four bits.
        Assert.Equal([0, 0, 0xFF, 0xFF, 0, 0xFF, 0, 0xFF, 0xFF, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0x88], icon.Bgra);
        // Count is 2 while icon 12 reads null, so only icons 10 and 11 are in the archive.
        Assert.Equal(2, icons.Count);
        Assert.Null(icons.Read(12));

        // Icon 11's header says its image is longer than any image can be: it alone is lost.
        var bytes = File.ReadAllBytes(path);
        // The index entry for icon 1 points at its data, and the int four bytes in is the stored
        // image length, overwritten here.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(IconOffset(bytes, 1) + 4), int.MaxValue);
        File.WriteAllBytes(path, bytes);
        var damaged = ItemIconArchive.Open(path);
        Assert.Null(damaged.Read(11));
        // Icon 10 still reads, so one bad header loses only its own entry.
        Assert.NotNull(damaged.Read(10));
    }

    /// <summary>
    /// A headless Avalonia test, since a WriteableBitmap is created.
    /// </summary>
    [AvaloniaFact]
    public void ConverterTurnsAnItemNumberIntoItsIcon()
    {
        // Names is static and read by every converter, so it is reset in the finally to keep other
        // tests unaffected.
        ItemIconConverter.Names = GameNames.Load(MadeUpFolder());
        try
        {
            var converter = new ItemIconConverter();
            object? Convert(object? vnum) => converter.Convert(vnum, typeof(IImage), null, CultureInfo.InvariantCulture);

            // Item 1 maps to an icon in the archive, which comes back as a 2 by 2 bitmap.
            var bitmap = Assert.IsType<WriteableBitmap>(Convert(1));
            Assert.Equal(new PixelSize(2, 2), bitmap.PixelSize);
            Assert.Null(Convert(9999));     // an unknown item
            Assert.Null(Convert(3));        // an item whose icon the archive lacks
            Assert.Null(Convert(null));     // an empty cell
        }
        finally
        {
            ItemIconConverter.Names = GameNames.Empty;
        }
    }

    [Fact]
    public void ReadersRefuseBadCountsAndLengthsPastTheFile()
    {
        var archive = GameDataMaker.Archive([("a.dat", [1, 2, 3])]);
        IReadOnlyDictionary<string, byte[]> Read(Action<byte[]> damage)
        {
            // Each damage works on a fresh copy, so every case starts from the intact archive.
            var bytes = archive.ToArray();
            damage(bytes);
            // Only the names in the set are read out.
            return NosArchive.Read(new MemoryStream(bytes), new HashSet<string> { "a.dat" });
        }
        Assert.Equal([1, 2, 3], Read(_ => { })["a.dat"]);
        // A count of 4097 in the first four bytes is refused, as is -1 below.
        Assert.Throws<InvalidDataException>(() => Read(bytes => BinaryPrimitives.WriteInt32LittleEndian(bytes, 4097)));
        Assert.Throws<InvalidDataException>(() => Read(bytes => BinaryPrimitives.WriteInt32LittleEndian(bytes, -1)));
        // The int at offset 8 is refused at 0 and at 261.
        Assert.Throws<InvalidDataException>(() => Read(bytes => BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), 0)));
        Assert.Throws<InvalidDataException>(() => Read(bytes => BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), 261)));
        // Writing 4 at offset 21 is also refused.
        Assert.Throws<InvalidDataException>(() => Read(bytes => BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(21), 4)));

        var folder = MadeUpFolder();
        var path = Icons(folder);
        var icons = File.ReadAllBytes(path);
        void Open(Action<byte[]> damage)
        {
            // Each damage starts from the intact icon bytes read once above, and the damaged file
            // is written back before opening.
            var bytes = icons.ToArray();
            damage(bytes);
            File.WriteAllBytes(path, bytes);
            ItemIconArchive.Open(path);
        }
        // The int at 0x10 is refused at -1, 65537 and 1000.
        Assert.Throws<InvalidDataException>(() => Open(bytes => BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(0x10), -1)));
        Assert.Throws<InvalidDataException>(() => Open(bytes => BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(0x10), 65537)));
        Assert.Throws<InvalidDataException>(() => Open(bytes => BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(0x10), 1000)));

        // An entry whose stored length runs past the file reads as null.
        Open(bytes => BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(IconOffset(bytes, 0) + 8), 100_000));
        // The length written into the first entry runs past the file, so icon 10 reads null.
        Assert.Null(ItemIconArchive.Open(path).Read(10));

        // Unreadable tables give no names, and a log line, rather than a crash.
        var tables = Path.Combine(folder, "NostaleData", "NSgtdData.NOS");
        // The tables file is overwritten with four bytes, which the loader cannot read.
        File.WriteAllBytes(tables, [0x00, 0x20, 0, 0]);
        // GameNames.Load returns the shared Empty instance instead of throwing, and logs under
        // game-data.unreadable with the folder.
        Assert.Same(GameNames.Empty, GameNames.Load(folder));
        Assert.Contains(TestSetup.LogLines("game-data.unreadable"),
            line => line.GetProperty("fields").GetProperty("Folder").GetString() == folder);
    }

    [Fact]
    public void ShippedResourcesAreFoundUnderTheNamesTheCodeAsksFor()
    {
        // Land of Death has two slots: the first ends at 21:00, and the second runs on Saturday
        // and Sunday.
        var landOfDeath = EventSchedule.Slots("land_of_death");
        Assert.Equal(2, landOfDeath.Count);
        Assert.Equal(new TimeOnly(21, 0), landOfDeath[0].End);
        Assert.Equal([DayOfWeek.Saturday, DayOfWeek.Sunday], landOfDeath[1].Days);
        // A slot that runs only during an event is left out.
        Assert.Empty(EventSchedule.Slots("instant_combat_asgobas"));

        // The resources are looked up in the assembly that holds EventSchedule.
        var core = typeof(EventSchedule).Assembly;
        foreach (var name in new[] { "map-monsters.txt", "instant-combat-monsters.txt" })
        {
            // A null stream means no resource is shipped under that exact name.
            using var stream = core.GetManifestResourceStream(name);
            Assert.NotNull(stream);
        }
    }
}
