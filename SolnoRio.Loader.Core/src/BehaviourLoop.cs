namespace SolnoRio.Loader.Core;

/// <summary>
/// One account's behaviours, ranked by <see cref="BehaviourRank"/>. A turn ticks them in rank
/// order (in the order given within a rank) until one acts, stops, or keeps the turn: a "pause"
/// tick or one with <see cref="BehaviourTick.Hold"/> set, such as the rest while the character
/// sits. Waits pass the turn on.
/// </summary>
public sealed class BehaviourLoop(IEnumerable<(BehaviourRank Rank, BehaviourStep Step)> steps)
{
    private readonly (BehaviourRank Rank, BehaviourStep Step)[] _steps = [.. steps.OrderBy(step => step.Rank)];

    /// <summary>The ticks of one turn, in the order they ran.</summary>
    public async Task<IReadOnlyList<BehaviourTick>> TickAsync(CancellationToken cancellationToken)
    {
        var ticks = new List<BehaviourTick>();
        foreach (var (_, step) in _steps)
        {
            var tick = await step(cancellationToken).ConfigureAwait(false);
            ticks.Add(tick);
            if (tick.Status is "act" or "stop" or "pause" || tick.Hold)
                break;
        }
        return ticks;
    }
}
