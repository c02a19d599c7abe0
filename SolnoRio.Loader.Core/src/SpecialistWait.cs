namespace SolnoRio.Loader.Core;

/// <summary>The wait the server set on the specialist card: its sequence, seconds and age.</summary>
public sealed record SpecialistWait(long Seq, int Seconds, long AgeMs);
