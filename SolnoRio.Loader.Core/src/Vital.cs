namespace SolnoRio.Loader.Core;

/// <summary>A vital's current value out of its maximum; the maximum is at least 1.</summary>
public sealed record Vital(int Current, int Max);
