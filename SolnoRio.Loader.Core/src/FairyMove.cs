namespace SolnoRio.Loader.Core;

/// <summary>What the assistant casts and wears, and why.</summary>
public sealed record FairyMove(SkillEntry? Cast, ItemEntry? Wear, string Reason);
