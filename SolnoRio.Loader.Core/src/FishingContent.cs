namespace SolnoRio.Loader.Core;

/// <summary>The character's fishing level, 1 to 50.</summary>
public sealed record FishingContent(int Level);
