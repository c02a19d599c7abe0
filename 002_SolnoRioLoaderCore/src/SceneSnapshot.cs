namespace SolnoRio.Loader.Core;

/// <summary>The agent's scene frame: what stands around the character, as one observed fact.</summary>
public sealed record SceneSnapshot(ObservedField<SceneContent> Scene);
