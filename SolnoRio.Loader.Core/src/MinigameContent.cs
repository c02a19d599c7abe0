namespace SolnoRio.Loader.Core;

/// <summary>
/// The production minigame window: closed, or open on a game and phase with its score and, when
/// shown, its state, reward level and ammunition.
/// </summary>
public sealed record MinigameContent(bool Open, string? Game, string? Phase, int Score, int? State, int? Level, int? Ammo);
