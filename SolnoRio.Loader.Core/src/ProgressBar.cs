namespace SolnoRio.Loader.Core;

/// <summary>A progress bar on screen: how long ago it started and how long it runs.</summary>
public sealed record ProgressBar(long AgeMs, long DurationMs);
