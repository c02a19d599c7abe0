namespace SolnoRio.Loader.Core;

/// <summary>
/// Where a visit stands from one beat to the next.
/// </summary>
public sealed class BufferVisit
{
    /// <summary>The index of the next step.</summary>
    public int NextIndex { get; set; }

    /// <summary>How many tries were made.</summary>
    public int Attempts { get; set; }

    /// <summary>
    /// Starts far below any clock time, and a quarter of long.MinValue leaves room to subtract from
    /// it without overflow.
    /// </summary>
    public long NextCastAtMs { get; set; } = long.MinValue / 4;
    public long FirstCastAtMs { get; set; } = -1;
    public long LastSeenAtMs { get; set; }
    public bool Complete { get; set; }
}
