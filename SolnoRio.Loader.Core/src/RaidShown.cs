namespace SolnoRio.Loader.Core;

/// <summary>The raid the character is in: its leader and members.</summary>
public sealed record RaidShown(int LeaderId, IReadOnlyList<int> Members);
