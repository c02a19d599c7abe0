namespace SolnoRio.Loader.Core;

/// <summary>What the agent did with an act: sent it to the game, or not with the reason (such as "rate_limited", "stale_context", "wrong_state").</summary>
public sealed record AgentActResult(bool Sent, string? Reason);
