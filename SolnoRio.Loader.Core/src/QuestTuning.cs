namespace SolnoRio.Loader.Core;

/// <summary>How a quest run treats a finished time-space room: the claims and the leaves asked before it stops.</summary>
public sealed record QuestTuning(int MaxFinishRequests = RoomEngine.MaxFinishRequests);
