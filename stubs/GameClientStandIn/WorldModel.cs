// Stand-in for the game client with its agent loaded: the parts of the world file (see World.cs).
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SolnoRio.Loader.Stubs;

/// <summary>The character: who it is, where it stands, its vitals and gold.</summary>
public sealed class WorldCharacter
{
    public int Id { get; set; } = 1;
    public string Name { get; set; } = "Stand";
    public int Level { get; set; } = 1;
    public int Channel { get; set; } = 1;
    public int Map { get; set; } = 1;
    public int X { get; set; }
    public int Y { get; set; }
    public WorldVital Hp { get; set; } = new();
    public WorldVital Mp { get; set; } = new();
    public long Gold { get; set; }
    public bool Sitting { get; set; }
}

public sealed class WorldVital
{
    public int Current { get; set; } = 100;
    public int Max { get; set; } = 100;
}

/// <summary>A bag: its type (0 equipment, 1 main, 2 etc, 3 miniland, 6 specialist, 7 costume, 8 worn), size and items.</summary>
public sealed class WorldBag
{
    public int Type { get; set; }
    public int Slots { get; set; } = 48;
    public List<WorldItem> Items { get; set; } = [];
}

/// <summary>An item in a bag slot (in the worn bag, the slot is the equip type it is worn on).</summary>
public sealed class WorldItem
{
    public int Slot { get; set; }
    public int Vnum { get; set; }
    public int Quantity { get; set; } = 1;
    public int? Upgrade { get; set; }
    public int? Rare { get; set; }
    public int? Stone { get; set; }
    public int? Runes { get; set; }
    public int EquipType { get; set; }
}

public sealed class WorldPet
{
    public int Id { get; set; }
    public int Vnum { get; set; }
    public int HpPercent { get; set; } = 100;
    public int Speed { get; set; }
    public bool CantMove { get; set; }
    public bool CantAttack { get; set; }
    public string? Name { get; set; }
    public int? Loyalty { get; set; }
}

public sealed class WorldPartner
{
    public int Id { get; set; }
    public bool? Transformed { get; set; }
    public int? Loyalty { get; set; }
}

public sealed class WorldQuest
{
    public int Slot { get; set; }
    public int Quest { get; set; }
    public int Goal { get; set; }
    public bool Finished { get; set; }
    /// <summary>Up to five; the frame fills the rest with −1/−1.</summary>
    public List<WorldObjective> Objectives { get; set; } = [];
}

public sealed class WorldObjective
{
    public int Current { get; set; }
    public int Maximum { get; set; }
    /// <summary>The monster whose kills count here; 0 for none.</summary>
    public int Monster { get; set; }
}

/// <summary>What stands on one map: monsters, NPCs, other players, portals and drops.</summary>
public sealed class WorldScene
{
    public List<WorldMonster> Monsters { get; set; } = [];
    public List<WorldNpc> Npcs { get; set; } = [];
    public List<WorldPlayer> Players { get; set; } = [];
    public List<WorldPortal> Portals { get; set; } = [];
    public List<WorldDrop> Drops { get; set; } = [];
    public WorldGrid? Grid { get; set; }
}

/// <summary>A map's walkable cells, one string a row: '1' walkable, '0' not.</summary>
public sealed class WorldGrid
{
    public int Width { get; set; }
    public int Height { get; set; }
    public List<string> Rows { get; set; } = [];
}

public sealed class WorldMonster
{
    public int Id { get; set; }
    public int Vnum { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int HpPercent { get; set; } = 100;
    /// <summary>Hits the character while it sits.</summary>
    public bool Aggressive { get; set; }
}

/// <summary>An NPC; talking to it shows its dialog, and a run it offers moves the character (a teleporter).</summary>
public sealed class WorldNpc
{
    public int Id { get; set; }
    public int Vnum { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public WorldDialog? Dialog { get; set; }
    public List<WorldRun> Runs { get; set; } = [];
}

/// <summary>A run an NPC offers by type and subtype, and the map and cell it takes the character to.</summary>
public sealed class WorldRun
{
    public int RunType { get; set; }
    public int RunSubtype { get; set; }
    public int ToMap { get; set; }
    public int ToX { get; set; }
    public int ToY { get; set; }
}

public sealed class WorldPlayer
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
}

/// <summary>A portal: its cell and the map and cell it leads to.</summary>
public sealed class WorldPortal
{
    public int X { get; set; }
    public int Y { get; set; }
    public int ToMap { get; set; }
    public int ToX { get; set; }
    public int ToY { get; set; }
}

public sealed class WorldDrop
{
    public int DropId { get; set; }
    public int Vnum { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int OwnerId { get; set; }
    public bool Quest { get; set; }
    public int Quantity { get; set; } = 1;
}

/// <summary>
/// A dialog on screen; an invitation is one with a <see cref="Type"/>. Kind is press, read, choice or unknown.
/// </summary>
public sealed class WorldDialog
{
    public uint Sequence { get; set; } = 1;
    public string Kind { get; set; } = "choice";
    public string Topic { get; set; } = "";
    public string Argument { get; set; } = "";
    public bool Answerable { get; set; } = true;
    public bool HasDeny { get; set; } = true;
    public int? Type { get; set; }
    public string? Message { get; set; }

    /// <summary>When it came on screen, for its age.</summary>
    [JsonIgnore]
    public long ShownAt { get; set; } = Environment.TickCount64;

    public WorldDialog Shown(uint sequence) => new()
    {
        Sequence = sequence, Kind = Kind, Topic = Topic, Argument = Argument, Answerable = Answerable,
        HasDeny = HasDeny, Type = Type, Message = Message,
    };
}

/// <summary>The agent's counters: the session, the character and the scene (moved by each map change).</summary>
public sealed class WorldEpochs
{
    public long Session { get; set; } = 1;
    public long Character { get; set; } = 1;
    public long Scene { get; set; } = 1;

    public JsonObject ToFrame() => new() { ["session"] = Session, ["character"] = Character, ["scene"] = Scene };
}
