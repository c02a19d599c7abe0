using System.Security.Cryptography;
using System.Text;

namespace SolnoRio.Loader.Core.Licensing;

/// <summary>
/// A LeaseSeconds of 0 leaves the heartbeat period unchanged, because Adopt ignores it.
/// </summary>
public sealed record SeatOutcome(SeatResult Result, int? Seats = null, int LeaseSeconds = 0);

/// <summary>
///   Keeps the loader's seats alive. A lease lasts a few minutes and every heartbeat takes it again, so a loader that
///   dies frees its seat by itself. The key for a client is generated for that client alone, so the server can never
///   count two clients on the same PC as one.
/// </summary>
public sealed class SeatLeaseKeeper : ISeatLeases, IDisposable
{
    /// <summary>
    /// This period is used until a grant reports its lease length.
    /// </summary>
    private static readonly TimeSpan DefaultBeat = TimeSpan.FromMinutes(3);

    private readonly ISeatService _service;
    private readonly string _installSecret;
    /// <summary>
    /// One timer serves every held key. Its period follows the most recent granted lease.
    /// </summary>
    private readonly PeriodicTimer _timer;
    private readonly Lock _gate = new();
    private readonly HashSet<string> _held = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stop = new();

    public SeatLeaseKeeper(ISeatService service, string installSecret, TimeProvider? time = null, bool startHeartbeat = true)
    {
        // Every client key hashes this secret. Without it, a key would depend only on the process
        // id and start time.
        ArgumentException.ThrowIfNullOrEmpty(installSecret);
        _service = service;
        _installSecret = installSecret;
        _timer = new PeriodicTimer(DefaultBeat, time ?? TimeProvider.System);
        // Fire-and-forget, because the loop logs its own failures. Passing false leaves beats to
        // explicit BeatAsync calls.
        if (startHeartbeat)
            _ = HeartbeatAsync();
    }

    public TimeSpan HeartbeatPeriod => _timer.Period;

    /// <summary>
    /// The same process id and start time always give the same key under one secret. 24 of the 32
    /// digest bytes encode to 32 Base64Url characters.
    /// </summary>
    public string KeyFor(int processId, DateTime startedAt)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes($"{_installSecret}|{processId}|{startedAt.Ticks}"));
        return Base64Url.Encode(digest.AsSpan(0, 24));
    }

    public async Task<SeatOutcome> AcquireAsync(string clientKey, CancellationToken cancellationToken)
    {
        var outcome = await _service.AcquireSeatAsync(clientKey, cancellationToken).ConfigureAwait(false);
        // Any result other than Full is recorded as held, so Release and the heartbeat cover it.
        if (outcome.Result != SeatResult.Full)
        {
            lock (_gate)
                _held.Add(clientKey);
            Adopt(outcome);
        }
        return outcome;
    }

    public void Release(string clientKey)
    {
        // Leaving a seat nobody agreed to keep would hold it for the rest of the lease, so it is given back.
        bool wasHeld;
        // The key is removed under the lock, so two Release calls for one key send only one
        // release.
        lock (_gate)
            wasHeld = _held.Remove(clientKey);
        if (wasHeld)
            _ = ReleaseQuietlyAsync(clientKey);
    }

    public async Task BeatAsync(CancellationToken cancellationToken)
    {
        string[] keys;
        // The keys are copied under the lock, so acquires and releases during the network calls
        // don't disturb this loop.
        lock (_gate)
            keys = [.. _held];

        foreach (var key in keys)
        {
            // Keys are re-acquired one at a time. A slow call delays the rest, and a throw ends
            // this beat for the remaining keys.
            var outcome = await _service.AcquireSeatAsync(key, cancellationToken).ConfigureAwait(false);
            // A key released meanwhile is given back again, so this beat does not keep its seat.
            lock (_gate)
                if (!_held.Contains(key)) { _ = ReleaseQuietlyAsync(key); continue; }
            Adopt(outcome);
            // A Full outcome is only logged. The key stays held and is tried again on the next
            // beat.
            if (outcome.Result == SeatResult.Full)
                LoaderLog.Info("seats.over", new { seats = outcome.Seats });
        }
    }

    /// <summary>Gives back every seat this loader holds, when the loader is leaving for good.</summary>
    public async Task ReleaseAllAsync(TimeSpan wait)
    {
        string[] keys;
        lock (_gate)
        {
            keys = [.. _held];
            // The keys are cleared before sending, so a concurrent beat or Release no longer
            // touches them.
            _held.Clear();
        }

        if (keys.Length == 0)
            return;

        // One deadline covers all releases together. WaitAsync bounds the wait even if the service
        // ignores the token.
        using var timeout = new CancellationTokenSource(wait);
        try
        {
            await Task.WhenAll(keys.Select(key => _service.ReleaseSeatAsync(key, timeout.Token))).WaitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or ObjectDisposedException)
        {
            LoaderLog.Info("seats.release.unsent", new { error = exception.GetType().Name });
        }
    }

    public void Dispose()
    {
        // Cancelling first ends the wait in the loop and stops further errors being logged. Held
        // seats are not released here.
        _stop.Cancel();
        _timer.Dispose();
        _stop.Dispose();
    }

    private async Task HeartbeatAsync()
    {
        try
        {
            // The loop ends when the timer is disposed, because WaitForNextTickAsync then returns
            // false.
            while (await _timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
            {
                try
                {
                    await BeatAsync(_stop.Token).ConfigureAwait(false);
                }
                catch (Exception exception) when (!_stop.IsCancellationRequested)
                {
                    LoaderLog.Error("seats.heartbeat.failed", exception);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Adopt(SeatOutcome outcome)
    {
        // Only a grant with a positive lease retunes the beat.
        if (outcome.Result != SeatResult.Granted || outcome.LeaseSeconds <= 0)
            return;

        // Beat at a third of the lease, so every lease is taken again well before it lapses.
        var period = TimeSpan.FromSeconds(Math.Clamp(outcome.LeaseSeconds / 3d, 20, 300));
        try
        {
            // A 600 s lease gives a 200 s beat. A 30 s lease is clamped to 20 s, and a 1200 s
            // lease to 300 s. After disposal the setter throws, and that exception is ignored.
            if (_timer.Period != period)
                _timer.Period = period;
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task ReleaseQuietlyAsync(string clientKey)
    {
        try
        {
            // Each single release is given eight seconds before it is abandoned.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await _service.ReleaseSeatAsync(clientKey, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or ObjectDisposedException)
        {
            // Nothing was admitted, or the app is going down. The lease expires on its own.
            LoaderLog.Info("seats.release.unsent", new { error = exception.GetType().Name });
        }
    }
}
