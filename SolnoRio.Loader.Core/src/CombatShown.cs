namespace SolnoRio.Loader.Core;

/// <summary>The hits the status topic saw lately.</summary>
public sealed record CombatShown(IReadOnlyList<CombatHit> Hits)
{
    /// <summary>The hits on one target, one per attacker.</summary>
    public IEnumerable<CombatHit> AttackersOf(long targetId) => Hits.Where(hit => hit.TargetId == targetId);
}
