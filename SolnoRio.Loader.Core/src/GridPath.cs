namespace SolnoRio.Loader.Core;

/// <summary>Paths over a map's grid.</summary>
public static class GridPath
{
    /// <summary>
    /// The cell to walk to next on a shortest path from <paramref name="from"/> to
    /// <paramref name="to"/> over walkable cells (a diagonal step counts as one): the goal itself
    /// when it is at most <paramref name="maxCells"/> steps away, otherwise the cell that far
    /// along the path. Null when no path reaches the goal.
    /// </summary>
    public static Position? NextWaypoint(MapGrid grid, Position from, Position to, int maxCells)
    {
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);
        if (from == to)
        {
            return to;
        }
        if (!grid.Passable(to.X, to.Y))
        {
            return null;
        }

        // Breadth first from the start, which need not be walkable itself.
        var came = new Dictionary<Position, Position> { [from] = from };
        var queue = new Queue<Position>();
        queue.Enqueue(from);
        while (queue.Count > 0)
        {
            var at = queue.Dequeue();
            for (var dy = -1; dy <= 1; dy++)
            {
                for (var dx = -1; dx <= 1; dx++)
                {
                    var next = new Position(at.X + dx, at.Y + dy);
                    if ((dx, dy) == (0, 0) || !grid.Passable(next.X, next.Y) || !came.TryAdd(next, at))
                    {
                        continue;
                    }
                    if (next == to)
                    {
                        var path = new List<Position> { to };
                        while (path[^1] != from)
                        {
                            path.Add(came[path[^1]]);
                        }
                        path.Reverse();
                        return path[Math.Min(Math.Max(maxCells, 1), path.Count - 1)];
                    }
                    queue.Enqueue(next);
                }
            }
        }
        return null;
    }
}
