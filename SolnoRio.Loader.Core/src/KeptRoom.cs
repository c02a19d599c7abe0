namespace SolnoRio.Loader.Core;

// A kept room: map, position, template when it matched one, and its doors.
public sealed record KeptRoom(int Map, int X, int Y, int? Template, IReadOnlyList<RoomPortal> Doors);
