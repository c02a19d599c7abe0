namespace SolnoRio.Loader.Core;

/// <summary>The walkable cells of a map, row by row.</summary>
public sealed class MapGrid
{
    private readonly bool[] _passable;

    public MapGrid(int width, int height, bool[] passable)
    {
        ArgumentNullException.ThrowIfNull(passable);
        if (width < 0 || height < 0 || passable.Length != width * height)
        {
            throw new ArgumentException("The grid needs one cell for each column of each row.", nameof(passable));
        }
        Width = width;
        Height = height;
        _passable = passable;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>Whether the cell can be walked on; false outside the grid.</summary>
    public bool Passable(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height && _passable[y * Width + x];
}
