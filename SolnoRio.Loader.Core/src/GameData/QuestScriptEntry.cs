namespace SolnoRio.Loader.Core.GameData;

/// <summary>
/// A quest as the game's scripts name it: the place the script points at, the NPC talked to before it, the quest
/// that follows it in the same script, the script it stands in and the NPC talked to once it is complete.
/// </summary>
public sealed record QuestScriptEntry(QuestTarget? Target, int Talk, int Next, int Script, int TalkAfter);
