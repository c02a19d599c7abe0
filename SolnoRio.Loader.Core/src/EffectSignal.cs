namespace SolnoRio.Loader.Core;

/// <summary>
/// One entry of the server's effect log: its sequence, kind, the entity it concerns, the effect and
/// its state (a partner skill's slot), and its age.
/// </summary>
public sealed record EffectSignal(
    long Seq, EffectSignalKind Kind, int EntityType, int EntityId, int Effect, int State, long AgeMs);
