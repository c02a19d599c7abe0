namespace SolnoRio.Loader.Core;

/// <summary>A monster in sight: its server id, monster number, cell and HP percentage (0 once dead).</summary>
public sealed record NearbyMonster(int Id, int VNum, int X, int Y, int HpPercent);
