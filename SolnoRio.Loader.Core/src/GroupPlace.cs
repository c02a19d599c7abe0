namespace SolnoRio.Loader.Core;

/// <summary>
/// Where a character of the bot's group stands: its map and cell, the quest it is on (null when
/// none) and whether the player is playing it by hand.
/// </summary>
public readonly record struct GroupPlace(int Map, int X, int Y, int? Quest, bool Playing);
