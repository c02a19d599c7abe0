/*
 * Keeps resistance readings for gloves and boots, one instance per process and character id
 * through Of. Readings are held by bag slot and, when a piece's resistance is unambiguous, in a
 * dated sheet keyed by item number, rarity and upgrade. Store persists the sheet through the
 * callback given to UseSheet whenever it changes. NextUnread finds the next worn or carried piece
 * with no reading, and Resistances parses shown item info into a reading. Every field is guarded
 * by locking _byPlace.
 */
using System.Collections.Concurrent;
using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Core;

public sealed class GearReadings
{
    public const int GearInfoType = 3;
    public const int FirstResistance = 5;
    /// <summary>
    /// A sheet entry counts as known only if it was read fewer than this many days before Today.
    /// </summary>
    public const int SheetDays = 7;

    private const int MainBag = 0;
    private const int EquippedBag = 8;
    private const int GlovesType = 3;
    private const int BootsType = 4;

    private static readonly ConcurrentDictionary<(int ProcessId, long CharacterId), GearReadings> s_characters = new();

    public static GearReadings Of(int processId, long characterId) =>
        s_characters.GetOrAdd((processId, characterId), static _ => new GearReadings());

    /// <summary>
    /// Readings by bag and slot; this dictionary is also the lock object for all mutable state
    /// below.
    /// </summary>
    private readonly Dictionary<(int Bag, int Slot), Reading> _byPlace = new();
    private readonly Dictionary<(int VNum, int? Rare, int? Upgrade), GearSheetEntry> _byPiece = new();
    /// <summary>
    /// Pieces seen with two different resistances; they are answered only from slot readings, and
    /// Store no longer writes them to the sheet.
    /// </summary>
    private readonly HashSet<(int VNum, int? Rare, int? Upgrade)> _twins = new();
    private HashSet<(int VNum, int? Rare, int? Upgrade)> _alike = new();
    private Action<IReadOnlyList<GearSheetEntry>>? _save;

    /// <summary>
    /// Replaceable clock used for sheet dates and freshness; defaults to the UTC date.
    /// </summary>
    public Func<DateOnly> Today { get; set; } = static () => DateOnly.FromDateTime(DateTime.UtcNow);

    public GameData.GearResistance? For(int bag, ItemEntry item)
    {
        ArgumentNullException.ThrowIfNull(item);
        lock (_byPlace)
        {
            // A slot reading wins only if the same piece still sits there and it holds a
            // resistance; otherwise the sheet answers, except for doubled or ambiguous pieces,
            // which give null.
            if (_byPlace.TryGetValue((bag, item.Slot), out var read) && read.Matches(item) && read.Resistance is not null)
                return read.Resistance;
            return ByPlaceOnly(Piece(item)) ? null : _byPiece.GetValueOrDefault(Piece(item))?.Resistance;
        }
    }

    public bool Knows(int bag, ItemEntry item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // A matching slot reading counts even with a null resistance, so an unreadable piece is
        // not asked again; a sheet entry must be fresh, e.g. with Today the 10th and SheetDays 7,
        // ReadOn must fall after the 3rd.
        lock (_byPlace)
            return _byPlace.TryGetValue((bag, item.Slot), out var read) && read.Matches(item)
                || (!ByPlaceOnly(Piece(item)) && _byPiece.TryGetValue(Piece(item), out var entry)
                    && entry.ReadOn > Today().AddDays(-SheetDays));
    }

    public void Store(int bag, ItemEntry item, GameData.GearResistance? resistance, int equipType = 0)
    {
        ArgumentNullException.ThrowIfNull(item);
        IReadOnlyList<GearSheetEntry>? sheet = null;
        Action<IReadOnlyList<GearSheetEntry>>? save;
        lock (_byPlace)
        {
            // The slot reading is replaced on every call, even when the resistance is null.
            _byPlace[(bag, item.Slot)] = new Reading(item.VNum, item.Rare, item.Upgrade, resistance);
            var piece = Piece(item);
            if (resistance is not null && !_twins.Contains(piece))
                if (_byPiece.TryGetValue(piece, out var known) && known.Resistance != resistance)
                {
                    // A second, different resistance for the same piece makes it a twin, and its
                    // sheet entry is dropped rather than guessing which value holds.
                    _byPiece.Remove(piece);
                    _twins.Add(piece);
                    sheet = SheetLocked();
                }
                else if (known is null || known.EquipType != equipType || known.ReadOn != Today())
                {
                    // Rewritten when new, when the equip type changed or to refresh the date, so
                    // an identical read on the same day causes no save.
                    _byPiece[piece] = new GearSheetEntry(item.VNum, item.Rare, item.Upgrade, equipType, resistance, Today());
                    sheet = SheetLocked();
                }
            save = _save;
        }
        // The snapshot is taken under the lock but saved outside it, so the callback never runs
        // while the lock is held.
        if (sheet is not null && save is not null) save(sheet);
    }

    public void UseSheet(IReadOnlyList<GearSheetEntry> sheet, Action<IReadOnlyList<GearSheetEntry>> save)
    {
        ArgumentNullException.ThrowIfNull(save);
        lock (_byPlace)
        {
            // A null sheet counts as empty; TryAdd keeps pieces already in memory and the first of
            // any duplicated pieces.
            foreach (var entry in sheet ?? Array.Empty<GearSheetEntry>())
                _byPiece.TryAdd(new(entry.VNum, entry.Rare, entry.Upgrade), entry);
            _save = save;
        }
    }

    public IReadOnlyList<GearSheetEntry> Sheet()
    {
        lock (_byPlace)
            return SheetLocked();
    }

    /// <summary>
    /// Caller must hold the lock. Newest reads come first, then item number, rarity and upgrade.
    /// </summary>
    private GearSheetEntry[] SheetLocked() =>
        _byPiece.Values.OrderByDescending(static entry => entry.ReadOn).ThenBy(
            static entry => entry.VNum).ThenBy(static entry => entry.Rare).ThenBy(static entry => entry.Upgrade).ToArray();

    private bool ByPlaceOnly((int, int?, int?) piece) => _twins.Contains(piece) || _alike.Contains(piece);

    private static (int, int?, int?) Piece(ItemEntry item) => (item.VNum, item.Rare, item.Upgrade);

    public void Forget(int bag, int slot)
    {
        lock (_byPlace)
            _byPlace.Remove((bag, slot));
    }

    public void Worn(int bagSlot, int equipType)
    {
        lock (_byPlace)
        {
            // Swaps the readings of a main-bag slot and the equipped slot for equipType; if only
            // one side has a reading, it moves and the other side ends up empty.
            var wornKey = (EquippedBag, equipType);
            var bagKey = (MainBag, bagSlot);
            var inBag = _byPlace.Remove(bagKey, out var worn);
            var wasWorn = _byPlace.Remove(wornKey, out var takenOff);
            if (inBag) _byPlace[wornKey] = worn;
            if (wasWorn) _byPlace[bagKey] = takenOff;
        }
    }

    public (int Bag, ItemEntry Item)? NextUnread(IReadOnlyList<BagContent> bags, GameNames names)
    {
        ArgumentNullException.ThrowIfNull(bags);
        ArgumentNullException.ThrowIfNull(names);
        // Gloves or boots held more than once across equipped and main bag; replaced on every
        // call, so pieces no longer doubled go back to sheet lookup.
        var twins = new HashSet<(int VNum, int? Rare, int? Upgrade)>(
            from bag in new[] { EquippedBag, MainBag }
            from item in bags.FirstOrDefault(content => content.Type == bag)?.Items ?? []
            where names.Gear(item.VNum) is { EquipType: GlovesType or BootsType }
            group item by Piece(item) into pieces
            where pieces.Count() > 1
            select pieces.Key);
        // Replaced whole under the lock, so For and Knows see either the old set or the new one.
        lock (_byPlace)
            _alike = twins;
        // Equipped pieces are checked before the main bag; a main-bag item must carry the gear's
        // equip type, an equipped one must sit in that type's slot. Knows takes the lock itself,
        // so this loop runs outside it.
        foreach (var bag in new[] { EquippedBag, MainBag })
            foreach (var item in bags.FirstOrDefault(content => content.Type == bag)?.Items ?? [])
                if (names.Gear(item.VNum) is { EquipType: GlovesType or BootsType } gear
                    && (bag == MainBag ? item.EquipType == gear.EquipType : item.Slot == gear.EquipType)
                    && !Knows(bag, item))
                    return (bag, item);
        return null;
    }

    public static GameData.GearResistance? Resistances(ItemInfoShown info, GameData.GearResistance? table = null)
    {
        ArgumentNullException.ThrowIfNull(info);
        // Needs info of type GearInfoType with four values from FirstResistance, each within 0 to
        // 1000, read as fire, water, light and dark.
        if (info.Type != GearInfoType || info.Values.Count < FirstResistance + 4
            || !info.Values.Skip(FirstResistance).Take(4).All(static value => value is >= 0 and <= 1000))
            return null;
        GameData.GearResistance resistance = new((int)info.Values[FirstResistance], (int)info.Values[FirstResistance + 1],
            (int)info.Values[FirstResistance + 2], (int)info.Values[FirstResistance + 3]);
        // With a table, a reading below it in any element is rejected; e.g. values 20, 30, 0, 10
        // against a table fire of 25 give null.
        return table is not null && (resistance.Fire < table.Fire || resistance.Water < table.Water
            || resistance.Light < table.Light || resistance.Dark < table.Dark)
            ? null : resistance;
    }

    public static (GearSheetEntry? Gloves, GearSheetEntry? Boots) PairFor(IReadOnlyList<GearSheetEntry> sheet, int element)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        return (Best(GlovesType), Best(BootsType));

        // Highest resistance to element wins, ties broken by total; entries with none for that
        // element are skipped, so a type with no such entry gives null.
        GearSheetEntry? Best(int equipType) =>
            sheet.Where(entry => entry.EquipType == equipType)
            .OrderByDescending(entry => entry.Resistance.For(element))
            .ThenByDescending(entry => entry.Resistance.Total)
            .FirstOrDefault(entry => entry.Resistance.For(element) > 0);
    }

    /// <summary>
    /// Matches ties a slot reading to its piece, so the reading is ignored once another item takes
    /// that slot.
    /// </summary>
    private sealed record Reading(int VNum, int? Rare, int? Upgrade, GameData.GearResistance? Resistance)
    {
        public bool Matches(ItemEntry item) => item.VNum == VNum && item.Rare == Rare && item.Upgrade == Upgrade;
    }
}
