namespace SolnoRio.Loader.Core;

/// <summary>
/// One effect card on the character: its source ("bf" or "vb"), level, full
/// duration in tenths of a second (0 for none) and the milliseconds it had left when read.
/// </summary>
public sealed record EffectEntry(int Card, string Source, int Level, long DurationTenths, long RemainingMs);
