namespace SolnoRio.Loader.Core;

/// <summary>A door of a time-space room: its index, cell, type (4 an open exit, 5 a closed one) and whether it is disabled.</summary>
public sealed record RoomPortal(int Index, int X, int Y, int Type, bool Disabled);
