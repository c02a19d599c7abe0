namespace SolnoRio.Loader.Core;

/// <summary>What an engine decides for one turn: act with a request, wait, or stop, and why.</summary>
public sealed record EngineDecision(EngineKind Kind, string Reason, AgentActRequest? Request)
{
    public static EngineDecision Act(AgentActRequest request, string reason) =>
        new(EngineKind.Act, reason, request ?? throw new ArgumentNullException(nameof(request)));

    public static EngineDecision Wait(string reason) => new(EngineKind.Wait, reason, null);

    public static EngineDecision Stop(string reason) => new(EngineKind.Stop, reason, null);
}
