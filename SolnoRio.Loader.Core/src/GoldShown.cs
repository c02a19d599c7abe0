namespace SolnoRio.Loader.Core;

/// <summary>The character's gold, with the sequence of the record that last moved it.</summary>
public sealed record GoldShown(long Gold, long Seq);
