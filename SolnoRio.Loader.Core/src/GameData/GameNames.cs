using System.Globalization;
using System.Text;

namespace SolnoRio.Loader.Core.GameData;

/// <summary>
/// The game's own names and tables, read from a game client's folder: items, maps, monsters (NPCs among them),
/// skills, effect cards and quests, with the quest scripts and the item icons.
/// </summary>
/// <remarks>
/// The tables are entries of the archive <c>NostaleData/NSgtdData.NOS</c> (<see cref="NosArchive"/>), each in the
/// game's text encoding (<see cref="NosTextCipher"/>): a record opens with a <c>VNUM</c> line, and the lines below
/// it are a key and its values, separated by tabs. Only these are read:
/// <list type="bullet">
/// <item><c>item.dat</c>: <c>NAME</c>; <c>INDEX</c> bag, equipment slot, icon; <c>ELEMENT</c> element, rate, then
/// the fire, water, light and dark resistances.</item>
/// <item><c>monster.dat</c>: <c>NAME</c>; <c>LEVEL</c>; <c>ATTRIB</c> element, rate; <c>BOSS</c> 1 for a boss;
/// <c>SKILL</c> the skills it holds.</item>
/// <item><c>skill.dat</c>: <c>NAME</c>; <c>TARGET</c> kind (1 an entity, 2 the ground), range; <c>COOLDOWN</c> in
/// tenths of a second.</item>
/// <item><c>card.dat</c>: <c>NAME</c>; <c>DESC</c>.</item>
/// <item><c>map.dat</c>: <c>NAME</c>.</item>
/// <item><c>quest.dat</c>: <c>NAME</c>; <c>DESC</c>; <c>TYPE</c> the goal; <c>LEVEL</c> the minimum;
/// <c>TARGET</c> x, y, map; one <c>DATA</c> line per objective.</item>
/// <item><c>script.dat</c>: the quest scripts (<see cref="QuestScriptTable"/>).</item>
/// </list>
/// A <c>NAME</c> or <c>DESC</c> value is a text key, looked up in the <c>key&lt;TAB&gt;text</c> lines of
/// <c>_code_uk.txt</c> in <c>NostaleData/NSlangData_UK.NOS</c>. The icons are <c>NostaleData/NSipData.NOS</c>.
/// </remarks>
public sealed class GameNames
{
    const string DataFolder = "NostaleData";
    const string DataArchive = "NSgtdData.NOS";
    const string TextArchive = "NSlangData_UK.NOS";
    const string IconArchive = "NSipData.NOS";
    const string TextTable = "_code_uk.txt";

    /// <summary>The bag equipment is kept in: only its items are gear.</summary>
    const int EquipmentBag = 0;
    const int EntityTarget = 1;
    const int GroundTarget = 2;

    static readonly HashSet<string> Tables =
        ["item.dat", "monster.dat", "skill.dat", "card.dat", "map.dat", "quest.dat", "script.dat"];

    readonly Dictionary<int, string> _items = [];
    readonly Dictionary<int, int> _icons = [];
    readonly Dictionary<int, GearInfo> _gear = [];
    readonly Dictionary<int, FairyInfo> _fairies = [];
    readonly Dictionary<int, string> _maps = [];
    readonly Dictionary<int, string> _monsterNames = [];
    readonly Dictionary<int, MonsterElement> _monsters = [];
    readonly Dictionary<int, IReadOnlyList<int>> _monsterSkills = [];
    readonly Dictionary<int, string> _skills = [];
    readonly Dictionary<int, int> _groundSkills = [];
    readonly Dictionary<int, int> _entitySkills = [];
    readonly Dictionary<int, int> _cooldowns = [];
    readonly Dictionary<int, string> _effects = [];
    readonly Dictionary<int, string> _effectDescriptions = [];
    readonly Dictionary<int, string> _quests = [];
    readonly Dictionary<int, string> _questDescriptions = [];
    readonly Dictionary<int, QuestDefinition> _questDefinitions = [];
    Dictionary<int, QuestScriptEntry> _questScripts = [];

    GameNames()
    {
    }

    /// <summary>No names at all: what a folder without game data gives.</summary>
    public static GameNames Empty { get; } = new();

    /// <summary>The item icons of the same game client, or <c>null</c> when its folder has none.</summary>
    public ItemIconArchive? Icons { get; private set; }

    public string? Item(int vnum) => _items.GetValueOrDefault(vnum);

    /// <summary>The id of the item's icon in <see cref="Icons"/>.</summary>
    public int? Icon(int vnum) => _icons.TryGetValue(vnum, out var icon) ? icon : null;

    /// <summary>The equipment slot and resistances of a piece of equipment; <c>null</c> for anything else.</summary>
    public GearInfo? Gear(int vnum) => _gear.GetValueOrDefault(vnum);

    /// <summary>The element of an item that has one (a fairy).</summary>
    public FairyInfo? Fairy(int vnum) => _fairies.GetValueOrDefault(vnum);

    public string? Map(int map) => _maps.GetValueOrDefault(map);

    /// <summary>The name of a monster or an NPC.</summary>
    public string? MonsterName(int vnum) => _monsterNames.GetValueOrDefault(vnum);

    public string? Skill(int vnum) => _skills.GetValueOrDefault(vnum);

    public MonsterElement? Monster(int vnum) => _monsters.GetValueOrDefault(vnum);

    /// <summary>The skills a monster holds, in the table's order; none for an unknown monster.</summary>
    public IReadOnlyList<int> MonsterSkills(int vnum) => _monsterSkills.GetValueOrDefault(vnum) ?? [];

    /// <summary>The range of each skill cast on the ground.</summary>
    public IReadOnlyDictionary<int, int> GroundSkills => _groundSkills;

    /// <summary>The range of each skill cast on an entity.</summary>
    public IReadOnlyDictionary<int, int> EntitySkills => _entitySkills;

    /// <summary>The cooldown of each skill, in milliseconds.</summary>
    public IReadOnlyDictionary<int, int> Cooldowns => _cooldowns;

    /// <summary>The name of an effect card.</summary>
    public string? Effect(int card) => _effects.GetValueOrDefault(card);

    public string? EffectDescription(int card) => _effectDescriptions.GetValueOrDefault(card);

    public string? Quest(int quest) => _quests.GetValueOrDefault(quest);

    /// <summary>The journal's description of a quest.</summary>
    public string? QuestDescription(int quest) => _questDescriptions.GetValueOrDefault(quest);

    public QuestDefinition? QuestDefinition(int quest) => _questDefinitions.GetValueOrDefault(quest);

    /// <summary>What the scripts say of a quest.</summary>
    public QuestScriptEntry? QuestScript(int quest) => _questScripts.GetValueOrDefault(quest);

    public IReadOnlyList<NamedNumber> SearchItemNames(string query, int limit) => Search(_items, query, limit);

    public IReadOnlyList<NamedNumber> SearchMapNames(string query, int limit) => Search(_maps, query, limit);

    public IReadOnlyList<NamedNumber> SearchMonsterNames(string query, int limit) => Search(_monsterNames, query, limit);

    public IReadOnlyList<NamedNumber> SearchSkillNames(string query, int limit) => Search(_skills, query, limit);

    /// <summary>
    /// The game data of the client installed in <paramref name="folder"/>. A folder without it, or with data that
    /// cannot be read, gives <see cref="Empty"/> and a log line.
    /// </summary>
    public static GameNames Load(string folder)
    {
        var data = Path.Combine(folder, DataFolder, DataArchive);
        var texts = Path.Combine(folder, DataFolder, TextArchive);
        if (!File.Exists(data) || !File.Exists(texts))
        {
            LoaderLog.Info("game-data.missing", new { Folder = folder });
            return Empty;
        }

        try
        {
            var names = new GameNames();
            names.Read(Decoded(data, Tables), Texts(Decoded(texts, new HashSet<string> { TextTable })));
            var icons = Path.Combine(folder, DataFolder, IconArchive);
            names.Icons = File.Exists(icons) ? ItemIconArchive.Open(icons) : null;
            return names;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            LoaderLog.Error("game-data.unreadable", error, new { Folder = folder });
            return Empty;
        }
    }

    void Read(Dictionary<string, string> tables, Dictionary<string, string> texts)
    {
        // A key the text table lacks leaves the record without that name.
        string? Text(List<string[]> lines, string key) =>
            Line(lines, key) is [_, var textKey, ..] ? texts.GetValueOrDefault(textKey) : null;
        static void Name(Dictionary<int, string> names, int vnum, string? text)
        {
            if (text is not null) names[vnum] = text;
        }

        foreach (var (vnum, lines) in Records(tables, "item.dat"))
        {
            Name(_items, vnum, Text(lines, "NAME"));
            var index = Line(lines, "INDEX");
            var element = Line(lines, "ELEMENT");
            if (index is not null)
                _icons[vnum] = Number(index, 3);
            if (index is not null && Number(index, 1) == EquipmentBag)
                _gear[vnum] = new GearInfo(Number(index, 2), new GearResistance(
                    Number(element, 3), Number(element, 4), Number(element, 5), Number(element, 6)));
            if (Number(element, 1) > 0)
                _fairies[vnum] = new FairyInfo(Number(element, 1), Number(element, 2));
        }

        foreach (var (vnum, lines) in Records(tables, "monster.dat"))
        {
            Name(_monsterNames, vnum, Text(lines, "NAME"));
            var attrib = Line(lines, "ATTRIB");
            _monsters[vnum] = new MonsterElement(Number(attrib, 1), Number(attrib, 2),
                IsBoss: Number(Line(lines, "BOSS"), 1) == 1, Level: Number(Line(lines, "LEVEL"), 1));
            if (Line(lines, "SKILL") is { } skills)
                _monsterSkills[vnum] = [.. Enumerable.Range(1, skills.Length - 1).Select(i => Number(skills, i)).Where(skill => skill > 0)];
        }

        foreach (var (vnum, lines) in Records(tables, "skill.dat"))
        {
            Name(_skills, vnum, Text(lines, "NAME"));
            var target = Line(lines, "TARGET");
            if (Number(target, 1) == GroundTarget)
                _groundSkills[vnum] = Number(target, 2);
            else if (Number(target, 1) == EntityTarget)
                _entitySkills[vnum] = Number(target, 2);
            _cooldowns[vnum] = Number(Line(lines, "COOLDOWN"), 1) * 100;
        }

        foreach (var (vnum, lines) in Records(tables, "card.dat"))
        {
            Name(_effects, vnum, Text(lines, "NAME"));
            Name(_effectDescriptions, vnum, Text(lines, "DESC"));
        }

        foreach (var (vnum, lines) in Records(tables, "map.dat"))
            Name(_maps, vnum, Text(lines, "NAME"));

        foreach (var (vnum, lines) in Records(tables, "quest.dat"))
        {
            Name(_quests, vnum, Text(lines, "NAME"));
            Name(_questDescriptions, vnum, Text(lines, "DESC"));
            List<IReadOnlyList<int>> data = [.. lines.Where(line => line[0] == "DATA")
                .Select(line => (IReadOnlyList<int>)[.. Enumerable.Range(1, line.Length - 1).Select(i => Number(line, i))])];
            // Like a script's target, one without a positive map names no place.
            var target = Line(lines, "TARGET");
            _questDefinitions[vnum] = new QuestDefinition(vnum, Number(Line(lines, "TYPE"), 1),
                data.Count > 0 ? data[0] : [], data, Number(Line(lines, "LEVEL"), 1),
                Number(target, 3) > 0 ? new QuestTarget(Number(target, 3), Number(target, 1), Number(target, 2)) : null);
        }

        _questScripts = QuestScriptTable.Parse(tables.GetValueOrDefault("script.dat") ?? string.Empty);
    }

    /// <summary>Each archive entry asked for, decoded to text.</summary>
    static Dictionary<string, string> Decoded(string path, IReadOnlySet<string> wanted)
    {
        using var stream = File.OpenRead(path);
        return NosArchive.Read(stream, wanted)
            .ToDictionary(entry => entry.Key, entry => Encoding.Latin1.GetString(NosTextCipher.Decrypt(entry.Value)));
    }

    static Dictionary<string, string> Texts(Dictionary<string, string> entries)
    {
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in entries.GetValueOrDefault(TextTable, string.Empty).Split('\n'))
        {
            if (line.TrimEnd('\r').Split('\t', 2) is [var key, var text])
                texts[key] = text;
        }
        return texts;
    }

    /// <summary>The records of a table: each <c>VNUM</c> line's number, with the lines below it split on tabs.</summary>
    static IEnumerable<(int VNum, List<string[]> Lines)> Records(Dictionary<string, string> tables, string table)
    {
        (int VNum, List<string[]> Lines)? record = null;
        foreach (var line in tables.GetValueOrDefault(table, string.Empty).Split('\n'))
        {
            var fields = line.TrimEnd('\r').Split('\t');
            if (fields[0] != "VNUM")
            {
                record?.Lines.Add(fields);
                continue;
            }
            if (record is { } done)
                yield return done;
            record = (Number(fields, 1), []);
        }
        if (record is { } last)
            yield return last;
    }

    static string[]? Line(List<string[]> lines, string key) => lines.FirstOrDefault(line => line[0] == key);

    /// <summary>A value of a line; a missing line or value, or one that is not a number, reads as 0.</summary>
    static int Number(string[]? fields, int index) =>
        fields is not null && index < fields.Length
        && int.TryParse(fields[index], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)
            ? value : 0;

    /// <summary>
    /// Names holding <paramref name="query"/>, by number, at most <paramref name="limit"/>. They match
    /// case-insensitively in the current culture, as the bag filter does; a blank query matches nothing.
    /// </summary>
    static IReadOnlyList<NamedNumber> Search(Dictionary<int, string> names, string query, int limit)
    {
        var part = query?.Trim() ?? string.Empty;
        if (part.Length == 0)
            return [];
        return [.. names.Where(name => name.Value.Contains(part, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(name => name.Key).Take(limit).Select(name => new NamedNumber(name.Key, name.Value))];
    }
}
