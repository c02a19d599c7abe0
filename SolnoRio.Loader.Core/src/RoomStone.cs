namespace SolnoRio.Loader.Core;

/// <summary>A stone of a room, by its cell.</summary>
public sealed record RoomStone(int X, int Y);
