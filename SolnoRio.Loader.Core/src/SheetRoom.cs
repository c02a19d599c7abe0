using System.Collections.Generic;
using System.Linq;

namespace SolnoRio.Loader.Core;

/// <summary>What a room holds for the next crossing.</summary>
public enum SheetRoomKind
{
    /// <summary>An open room with nothing to do.</summary>
    Open,

    /// <summary>Waves of monsters to beat.</summary>
    Waves,

    /// <summary>A lever to pull.</summary>
    Lever,

    /// <summary>One mob to beat.</summary>
    Boss,

    /// <summary>A room a crossing never walks to.</summary>
    Inert
}

/// <summary>One room of a time space sheet: where it lies, what it holds, and the state of its doors by side.</summary>
public sealed record SheetRoom(int X, int Y, SheetRoomKind Kind, IReadOnlyDictionary<char, int> Doors, int Lever, int Levers, int Clock)
{
    /// <summary>The side of the first door in state 4 or 5, or <c>null</c> when there is none.</summary>
    public char? Exit => Doors.Where(door => door.Value is 4 or 5).Select(door => (char?)door.Key).FirstOrDefault();
}
