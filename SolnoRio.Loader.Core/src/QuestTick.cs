namespace SolnoRio.Loader.Core;

/// <summary>
/// What one quest tick did, and — when it did nothing — why.
/// </summary>
public sealed record QuestTick(
    string Status, int? Quest, string? Step, string? Reason, bool? Sent, string? Refusal);
