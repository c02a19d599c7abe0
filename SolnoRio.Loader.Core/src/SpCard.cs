namespace SolnoRio.Loader.Core;

/// <summary>One specialist card: its number, upgrade, where it is and its slot there (-1 for the worn card, which no bag act names).</summary>
public sealed record SpCard(int VNum, int Upgrade, SpPlace Place, int Slot);
