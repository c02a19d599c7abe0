namespace SolnoRio.Loader.Core;

/// <summary>An attacker's hits on a target, with the age of the last one.</summary>
public sealed record CombatHit(long AttackerId, long TargetId, long LastAgeMs);
