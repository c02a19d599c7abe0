namespace SolnoRio.Loader.Core;

/// <summary>The talk of a room's NPC, when the room shows one.</summary>
public sealed record RoomNpcTalk;
