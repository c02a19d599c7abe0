namespace SolnoRio.Loader.Core;

/// <summary>The effects on the character, and how many the agent left out.</summary>
public sealed record EffectsContent(IReadOnlyList<EffectEntry> Effects, int Skipped);
