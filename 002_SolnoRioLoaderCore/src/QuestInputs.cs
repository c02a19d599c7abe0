using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Core;

/// <summary>What an account's behaviours take from outside its own session: the game's names and tables.</summary>
public sealed record QuestInputs(GameNames Names);
