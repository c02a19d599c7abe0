namespace SolnoRio.Loader.Core.Licensing;

/// <summary>The seats this loader holds, one per game client, kept alive by a heartbeat.</summary>
public interface ISeatLeases
{
    TimeSpan HeartbeatPeriod { get; }

    string KeyFor(int processId, DateTime startedAt);

    Task<SeatOutcome> AcquireAsync(string clientKey, CancellationToken cancellationToken);

    void Release(string clientKey);

    Task BeatAsync(CancellationToken cancellationToken);

    Task ReleaseAllAsync(TimeSpan wait);
}
