namespace SolnoRio.Loader.Core;

/// <summary>The rest's decision: what to send or why not, whether it keeps the turn, and how long no sit follows a stand.</summary>
public sealed record RestDecision(EngineDecision Decision, bool Hold, long PauseAfterMs = 0);
