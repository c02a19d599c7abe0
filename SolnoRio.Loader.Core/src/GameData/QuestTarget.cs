namespace SolnoRio.Loader.Core.GameData;

/// <summary>A place a quest sends the character to: the map, then the cell on it.</summary>
public sealed record QuestTarget(int Map, int X, int Y);
