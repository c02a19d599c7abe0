namespace SolnoRio.Loader.Platform;

/// <summary>The agent pipes' traffic, per process, since the last <see cref="Take"/>.</summary>
public static class PipeStats
{
    static readonly Lock Gate = new();
    static Dictionary<int, (long Frames, long BytesOut, long BytesIn)> _pipes = [];

    /// <summary>Counts one exchange on the pipe of <paramref name="processId"/>.</summary>
    public static void Add(int processId, long bytesOut, long bytesIn)
    {
        lock (Gate)
        {
            var (frames, sent, received) = _pipes.GetValueOrDefault(processId);
            _pipes[processId] = (frames + 1, sent + bytesOut, received + bytesIn);
        }
    }

    /// <summary>What each pipe carried over the window of <paramref name="seconds"/>, then starts a new window.</summary>
    public static object Take(double seconds)
    {
        Dictionary<int, (long Frames, long BytesOut, long BytesIn)> window;
        lock (Gate)
            (window, _pipes) = (_pipes, []);
        return window.OrderBy(pipe => pipe.Key).Select(pipe => new
        {
            pid = pipe.Key,
            frames = pipe.Value.Frames,
            bytesOut = pipe.Value.BytesOut,
            bytesIn = pipe.Value.BytesIn,
            framesPerSecond = seconds > 0 ? Math.Round(pipe.Value.Frames / seconds, 2) : 0,
        }).ToList();
    }
}

/// <summary>What the bot's turns cost since the last <see cref="Take"/>.</summary>
public static class TurnStats
{
    static readonly Lock Gate = new();
    static long _turns;
    static double _totalMs;
    static double _maxMs;

    /// <summary>Counts one turn that took <paramref name="elapsedMs"/>.</summary>
    public static void Add(double elapsedMs)
    {
        lock (Gate)
        {
            _turns++;
            _totalMs += elapsedMs;
            _maxMs = Math.Max(_maxMs, elapsedMs);
        }
    }

    /// <summary>The window's turn count, mean and longest turn, then starts a new window.</summary>
    public static object Take()
    {
        lock (Gate)
        {
            var report = new { turns = _turns, meanMs = _turns > 0 ? Math.Round(_totalMs / _turns, 1) : 0, maxMs = Math.Round(_maxMs, 1) };
            (_turns, _totalMs, _maxMs) = (0, 0, 0);
            return report;
        }
    }
}
