namespace SolnoRio.Loader.Core;

/// <summary>
/// The agent's counters of the moment a frame describes: the session, the character and the scene
/// (which moves on every map change and is echoed in <see cref="ActionContext.SceneEpoch"/>).
/// </summary>
public sealed record Epochs(long Session, long Character, long Scene);
