namespace SolnoRio.Loader.Core;

/// <summary>The safe side of a map: the cells of <see cref="Map"/> the character may use.</summary>
public sealed record GridSide(int Map, IReadOnlySet<Position> Cells)
{
    /// <summary>Whether a portal may be used: one of another map always, one of this map on a safe cell.</summary>
    public bool Holds(Portal portal) => portal.Map != Map || Cells.Contains(new Position(portal.X, portal.Y));
}
