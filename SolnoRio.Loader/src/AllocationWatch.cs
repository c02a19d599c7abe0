using SolnoRio.Loader.Core;
using SolnoRio.Loader.Platform;
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Linq;

namespace SolnoRio.Loader;

/// <summary>
/// Finds what the loader allocates, and what that allocation costs.
///
/// <para>We watch both halves: the runtime's own allocation tick, which names
/// the type of each wave, and the price actually paid - GC pauses, CPU time,
/// collections per generation.</para>
///
/// <para>Each report covers one window of <see cref="EveryMs"/> and states
/// the difference since the previous one.</para>
/// </summary>
public sealed class AllocationWatch : EventListener
{
    const int EveryMs = 60_000;
    const int TopTypes = 8;

    /// <summary>The `GC` keyword of the .NET runtime provider - the tick, the
    /// collections, the pauses.</summary>
    const long GcKeyword = 0x1L;

    // A private gate: the timer thread swaps the table at the same instant
    // the runtime's thread adds to it.
    readonly object _gate = new();
    Dictionary<string, long> _sampled = new(StringComparer.Ordinal);

    // The GC counters are CUMULATIVE, so each report differences them
    // against the values of the previous one.
    TimeSpan _cpu = Environment.CpuUsage.TotalTime;
    long _allocated = GC.GetTotalAllocatedBytes();
    TimeSpan _paused = GC.GetTotalPauseDuration();
    int[] _collections =
    [
        GC.CollectionCount(0),
        GC.CollectionCount(1),
        GC.CollectionCount(2),
    ];
    uint _faults = MemoryResidence.Check()?.PageFaults ?? 0;

    System.Threading.Timer? _timer;

    public static AllocationWatch Start()
    {
        var watch = new AllocationWatch();
        // The first report comes one full window after Start, then one every window.
        watch._timer = new System.Threading.Timer(
            _ => watch.Report(), null, EveryMs, EveryMs);
        return watch;
    }

    protected override void OnEventSourceCreated(EventSource eventSource)
    {
        ArgumentNullException.ThrowIfNull(eventSource);
        // GCAllocationTick is a Verbose-level event, so a lower level would drop the ticks this
        // listener counts.
        if (eventSource.Name == "Microsoft-Windows-DotNETRuntime")
            EnableEvents(eventSource, EventLevel.Verbose, (EventKeywords)GcKeyword);
    }

    protected override void OnEventWritten(EventWrittenEventArgs eventData)
    {
        ArgumentNullException.ThrowIfNull(eventData);
        // The name carries a version suffix, hence a prefix match.
        if (eventData.EventName is null
            || !eventData.EventName.StartsWith("GCAllocationTick", StringComparison.Ordinal)
            || eventData.PayloadNames is null)
            return;

        // Look the fields up by name; a tick without an amount counts as
        // the nominal 100 KB it stands for.
        var typeAt = eventData.PayloadNames.IndexOf("TypeName");
        var amountAt = eventData.PayloadNames.IndexOf("AllocationAmount64");
        if (typeAt < 0 || eventData.Payload is not { } data)
            return;

        // Ticks with no type name pool under "?".
        var type = data[typeAt] as string ?? "?";
        // AllocationAmount64 arrives as ulong; a payload of another type also falls back to the
        // nominal amount.
        var amount = amountAt >= 0 && data[amountAt] is ulong bytes ? (long)bytes : 100_000L;

        lock (_gate)
            _sampled[type] = _sampled.GetValueOrDefault(type) + amount;
    }

    void Report()
    {
        // Snapshot under the lock, due to the thread that writes it.
        Dictionary<string, long> sampled;
        lock (_gate)
        {
            // Swapping in a fresh table rather than copying keeps the lock held for two
            // assignments; ticks arriving meanwhile go into the new table, and the old one is
            // sorted outside the lock.
            sampled = _sampled;
            _sampled = new(StringComparer.Ordinal);
        }

        var allocated = GC.GetTotalAllocatedBytes();
        var paused = GC.GetTotalPauseDuration();
        var collections = new[] { GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2) };

        var heapBefore = GC.GetGCMemoryInfo();
        var memory = MemoryResidence.Check();
        var cpu = Environment.CpuUsage.TotalTime;

        LoaderLog.Info("perf.gc", new
        {
            // MB/min at the cadence above: it IS the rate that matters.
            allocated = (allocated - _allocated) / 1048576,
            // GC pause time this window: ms of our own process NOT doing work.
            pausedMs = (long)(paused - _paused).TotalMilliseconds,
            // Per window, per generation. A gen2 in a 60s window is the
            // long-lived object the allocation is being promoted into -
            // which is the leak shape.
            gen0 = collections[0] - _collections[0],
            gen1 = collections[1] - _collections[1],
            gen2 = collections[2] - _collections[2],
            gcHeap = heapBefore.HeapSizeBytes / 1048576,
            pausePercent = Math.Round(heapBefore.PauseTimePercentage, 1),
            commitPercent = MemoryResidence.CommitPercent(),
            // Own work this window, the CPU twin of pausedMs, same reason.
            cpuMs = (long)(cpu - _cpu).TotalMilliseconds,
            availableRamMb = MemoryResidence.AvailableRamMb(),
            committedMb = heapBefore.TotalCommittedBytes / 1048576,
            workingSetMb = memory?.WorkingSetMb,
            minimumMb = memory?.MinimumMb,
            hardEnforced = memory?.Hard,
            pageFaultsInWindow = memory is { } m ? m.PageFaults - _faults : (uint?)null,
            top = sampled.OrderByDescending(entry => entry.Value).Take(TopTypes)
                .Select(entry => new { type = entry.Key, mb = entry.Value / 1048576 }),
        });

        // Baselines move only after the log line, so each difference runs from one report to the
        // next.
        _allocated = allocated;
        _paused = paused;
        _collections = collections;
        // Without a reading, the last known count stays the baseline, so the next reading's
        // difference spans every window since then.
        _faults = memory is { } reading ? reading.PageFaults : _faults;
        _cpu = cpu;

        // Same cadence: the pipes' own report, over the same span in seconds.
        LoaderLog.Info("perf.pipe", new { pipes = PipeStats.Take(EveryMs / 1000d) });

        // And what each bot turn cost since the last report.
        LoaderLog.Info("perf.turn", new { turns = TurnStats.Take() });
    }

    public override void Dispose()
    {
        // Stops further reports before the listener detaches from its event sources.
        _timer?.Dispose();
        base.Dispose();
    }
}
