namespace SolnoRio.Loader.Core;

/// <summary>A platform whose agent sends the walkable cells of a map.</summary>
public interface IMapGridSource
{
    /// <summary>The grid of the map, or null when the agent has none for it.</summary>
    Task<MapGrid?> GetMapGridAsync(AgentSession session, int map, CancellationToken cancellationToken);
}
