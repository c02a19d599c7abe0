namespace SolnoRio.Loader.Core;

/// <summary>
/// What one step of a behaviour did: its source, its status ("act", "wait", "stop" or "pause") and
/// why, and for an act whether the agent sent it and its refusal.
/// </summary>
public sealed record BehaviourTick(string Source, string Status, string Reason, bool? Sent = null, string? Refusal = null)
{
    /// <summary>Set by a behaviour that asks to keep the turn, such as the rest while it recovers.</summary>
    public bool Hold { get; init; }
}
