namespace SolnoRio.Loader.Core;

/// <summary>What the rest keeps between beats: whether it wants to rest and sits, since when, and its pauses.</summary>
public sealed class RestMemory
{
    public bool WantsRest { get; set; }

    public bool Sitting { get; set; }

    /// <summary>Whether the mates were sat down during this sit.</summary>
    public bool MatesSat { get; set; }

    public long SatAtMs { get; set; }

    /// <summary>When a sit was last asked for.</summary>
    public long LastProbeAtMs { get; set; } = long.MinValue / 2;

    /// <summary>No sit is asked for before this.</summary>
    public long PausedUntilMs { get; set; } = long.MinValue / 2;

    /// <summary>The sits sent since the game last showed the character sitting.</summary>
    public int SitsUnseen { get; set; }
}
