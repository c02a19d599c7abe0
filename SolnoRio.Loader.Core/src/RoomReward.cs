namespace SolnoRio.Loader.Core;

/// <summary>One reward a scored room shows; only their count is read.</summary>
public sealed record RoomReward;
