/*
 * Immutable records carrying game data: numbers with names, per-element gear resistances, monster
 * element details and decoded item icons whose Bgra array holds four bytes per pixel.
 */
namespace SolnoRio.Loader.Core.GameData;

public sealed record NamedNumber(int Number, string Name);

public sealed record GearResistance(int Fire, int Water, int Light, int Dark)
{
    /// <summary>The modifier this gear applies to an attack of <paramref name="element"/>, or zero for any other element.</summary>
    public int For(int element) => element switch
    {
        1 => Fire,
        2 => Water,
        3 => Light,
        4 => Dark,
        _ => 0,
    };

    /// <summary>
    /// Sums all four modifiers regardless of element, so Fire 5, Water 0, Light -2 and Dark 3 gives
    /// 6.
    /// </summary>
    public int Total => Fire + Water + Light + Dark;
}

public sealed record GearInfo(int EquipType, GearResistance Resistance);

public sealed record MonsterElement(
    int Element,
    int Rate,
    bool IsBoss = false,
    int Level = 0,
    int Race = -1,
    int SubRace = -1,
    GearResistance? Resists = null)
{
    public int Speed { get; init; } = -1;
    public int Range { get; init; }
}

public sealed record ItemIconImage(int Id, int Width, int Height, byte[] Bgra);
