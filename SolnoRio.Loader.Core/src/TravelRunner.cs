namespace SolnoRio.Loader.Core;

/// <summary>
/// One trip to a map: each tick reads where the character is, lets <see cref="TravelEngine"/>
/// decide the next hop over the <see cref="PortalGraph"/>, and sends it. The portals the map shows,
/// and a portal that took the character to another map, are learned into the graph, and
/// <c>learned</c> is told the build of the client so the graph can be kept.
/// </summary>
public sealed class TravelRunner(IPlatformServices platform, AgentSession session, PortalGraph graph, int targetMap, Action<string> learned)
{
    private (int Map, Position At)? _took;

    /// <summary>The maps the trip stays off.</summary>
    public Func<int, bool>? Avoid { get; init; }

    /// <summary>The options of the trip, read on every tick; teleporters are used without them.</summary>
    public Func<TravelOptions>? Options { get; init; }

    /// <summary>The millisecond clock the teleporter waits count on.</summary>
    public Func<long> Clock { get; init; } = () => Environment.TickCount64;

    /// <summary>The cell the last walk went to.</summary>
    public Position? LastGoal { get; private set; }

    /// <summary>
    /// Whether the trip keeps the character still on purpose: talking to a teleporter, asking it
    /// for the map and waiting to be moved.
    /// </summary>
    public bool UsingItem { get; private set; }

    public async Task<BehaviourTick> TickAsync(CancellationToken cancellationToken)
    {
        var state = await platform.GetAgentStateAsync(session, cancellationToken).ConfigureAwait(false);
        if (state.Identity.Value is not { } identity || state.Map.Value is not { } map || state.Position.Value is not { } position)
        {
            return new BehaviourTick("travel", "wait", "the character is not readable yet");
        }

        // The portal taken last brought the character here.
        if (_took is { } took && took.Map != map.Id)
        {
            _took = null;
            if (graph.Learn(took.Map, took.At, map.Id))
            {
                learned(state.BuildSha256);
            }
        }

        var scene = await platform.GetAgentSceneAsync(session, cancellationToken).ConfigureAwait(false);
        if (graph.Seen(map.Id, scene.Scene.Value?.Portals ?? []))
        {
            learned(state.BuildSha256);
        }
        var context = new ActionContext(identity.Id, map.Id, state.Epochs.Scene);
        var decision = TravelEngine.Decide(new TravelSituation(
            context, position, targetMap, graph, null, Avoid, scene.Scene.Value?.Npcs, Clock(),
            Options?.Invoke().Teleporters ?? true));
        UsingItem = decision.Request?.Action is "npcRequest" or "npcRun" || decision.Kind == EngineKind.Wait && UsingItem;
        if (decision.Kind != EngineKind.Act)
        {
            return new BehaviourTick("travel", decision.Kind == EngineKind.Stop ? "stop" : "wait", decision.Reason);
        }

        var request = decision.Request!;
        var result = await platform.ActAsync(session, request, cancellationToken).ConfigureAwait(false);
        _took = request.Action == "portal" && result.Sent ? (map.Id, position) : null;
        if (request.Action == "walk" && result.Sent)
        {
            LastGoal = new Position((int)request.Fields["x"]!, (int)request.Fields["y"]!);
        }
        return new BehaviourTick("travel", "act", decision.Reason, result.Sent, result.Reason);
    }
}
