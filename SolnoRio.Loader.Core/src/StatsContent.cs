namespace SolnoRio.Loader.Core;

/// <summary>The character's vitals as the snapshot shows them.</summary>
public sealed record StatsContent(Vital Hp, Vital Mp);
