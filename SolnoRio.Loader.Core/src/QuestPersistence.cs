/*
 * Wraps a QuestRunner and replaces it after it reports "stop". A stop schedules a retry RetryMs
 * ahead. Ticks before that return "wait" without touching the runner. The first tick after it
 * passes the old runner to the forget callback, makes a new one and ticks it. The stuck clock
 * starts at the first stop and clears only when a runner reports a sent act; a stop arriving
 * GiveUpMs or more after that start is returned as "stop" with no further retry scheduled.
 */
using System.Globalization;

namespace SolnoRio.Loader.Core;

/// <summary>
/// Keeps a quest run going. When the runner stops, a fresh one is made after a pause, and after
/// long enough without progress the run gives up.
/// </summary>
public sealed class QuestPersistence
{
    public const long RetryMs   = 30 * 1000;
    public const long GiveUpMs = 15 * 60 * 1000;

    private readonly Func<QuestRunner> _make;
    private readonly Func<long> _nowMs;
    private readonly Action<QuestRunner>? _forget;
    private readonly int _processId;

    /// <summary>
    /// -1 means no stop since the last sent act; likewise -1 below means no retry pending.
    /// </summary>
    private long _stuckSinceMs = -1;
    private long _retryAtMs    = -1;
    private string _stuckOn = string.Empty;

    public QuestPersistence(
        Func<QuestRunner> make,
        Func<long> nowMs,
        Action<QuestRunner>? forget = null,
        int processId = 0)
    {
        _make      = make ?? throw new ArgumentNullException(nameof(make));
        _nowMs     = nowMs ?? throw new ArgumentNullException(nameof(nowMs));
        _forget    = forget;
        _processId = processId;
        // The first runner is built here, so make runs once on construction.
        Current    = make();
    }

    public QuestRunner Current { get; private set; }

    public async Task<BehaviourTick> TickAsync(CancellationToken cancellationToken)
    {
        var now = _nowMs();
        if (_retryAtMs >= 0)
        {
            if (now < _retryAtMs) return new BehaviourTick("quest", "wait", Waiting(now));

            _retryAtMs = -1;
            _forget?.Invoke(Current);
            Current    = _make();
            LoaderLog.Info("quest.retry", new { processId = _processId, on = _stuckOn, afterMs = now - _stuckSinceMs });
        }

        var tick  = await Current.TickAsync(cancellationToken).ConfigureAwait(false);
        var label = string.IsNullOrEmpty(tick.Step) ? tick.Reason : $"{tick.Step}: {tick.Reason}";

        if (tick.Status != "stop")
        {
            // Only an act actually sent counts as progress; other non-stop results leave the stuck
            // clock running.
            if (tick.Status == "act" && tick.Sent == true) _stuckSinceMs = -1;
            return new BehaviourTick("quest", tick.Status, label, tick.Sent, tick.Refusal);
        }

        // Keeps the earliest stop time across retries, so repeated stops add up toward GiveUpMs.
        _stuckSinceMs = _stuckSinceMs >= 0 ? _stuckSinceMs : now;

        // With the first stop at 0 ms and retries every 30 s, the stop seen at 900000 ms or later
        // gives up.
        if (now - _stuckSinceMs >= GiveUpMs)
        {
            LoaderLog.Info("quest.stuck.gave-up", new { processId = _processId, label, stuckForMs = now - _stuckSinceMs });
            return new BehaviourTick("quest", "stop", $"stuck for {GiveUpMs / 60000} minutes: {label}");
        }

        _stuckOn    = label;
        _retryAtMs  = now + RetryMs;
        LoaderLog.Info("quest.stuck", new { processId = _processId, on = label, retryInMs = RetryMs, stuckForMs = now - _stuckSinceMs });
        return new BehaviourTick("quest", "wait", Waiting(now));
    }

    /// <summary>
    /// Rounds the remaining time up to whole seconds, so 29001 ms shows 30 s, and never shows less
    /// than 0.
    /// </summary>
    private string Waiting(long now) =>
        string.Create(CultureInfo.InvariantCulture, $"{_stuckOn}: trying again in {Math.Max(0, (_retryAtMs - now + 999) / 1000)} s");
}
