using System.Runtime.CompilerServices;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The map grids of one session, read through its agent where the platform reads them
/// (none where it has no grid) and kept per map. A grid on which a path was
/// not found is read again once it is <see cref="RereadMs"/> old, in case it was read wrong.
/// </summary>
public sealed class GridCache
{
    public const long RereadMs = 60_000;

    private static readonly ConditionalWeakTable<AgentSession, GridCache> s_sessions = new();

    private readonly IPlatformServices _platform;
    private readonly AgentSession _session;
    private readonly Dictionary<int, (MapGrid? Grid, long ReadAtMs)> _grids = new();
    private readonly HashSet<int> _doubted = [];
    private int _lastMap = -1;

    private GridCache(IPlatformServices platform, AgentSession session)
    {
        _platform = platform;
        _session = session;
    }

    /// <summary>The session's cache, made on first use.</summary>
    public static GridCache For(IPlatformServices platform, AgentSession session)
    {
        ArgumentNullException.ThrowIfNull(platform);
        ArgumentNullException.ThrowIfNull(session);
        return s_sessions.GetValue(session, _ => new GridCache(platform, session));
    }

    public async Task<MapGrid?> GetAsync(int map, long now, CancellationToken cancellationToken)
    {
        _lastMap = map;
        if (_grids.TryGetValue(map, out var kept) && !(_doubted.Contains(map) && now - kept.ReadAtMs >= RereadMs))
            return kept.Grid;
        var grid = await _platform.GetMapGridAsync(_session, map, cancellationToken).ConfigureAwait(false);
        _grids[map] = (grid, now);
        _doubted.Remove(map);
        return grid;
    }

    /// <summary>Says no path was found on the grid last read.</summary>
    public void NoPath() => _doubted.Add(_lastMap);
}
