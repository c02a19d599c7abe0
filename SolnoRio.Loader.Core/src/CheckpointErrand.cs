namespace SolnoRio.Loader.Core;

/// <summary>
/// The errand a character was running when the checkpoint was taken: the mode it was taken from,
/// what it went for (arrows, seeds, Miniland) and the map it went to.
/// </summary>
public sealed record CheckpointErrand(string Mode, string Key, int Map);
