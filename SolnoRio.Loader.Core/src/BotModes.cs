namespace SolnoRio.Loader.Core;

/// <summary>The bot modes a client can be set to, and the monsters the modes leave alone.</summary>
public static class BotModes
{
    /// <summary>Every mode by its name; "Manual" leaves the character to the player.</summary>
    public static IReadOnlyList<string> All { get; } = ["Manual", "Auto-pilot", "Quest", "Combat", "Raids", "Minigame", "Events", "LoD", "Arena"];

    /// <summary>The monsters that fight on the character's side. None is known yet.</summary>
    private static readonly HashSet<int> Helpers = [];

    /// <summary>Whether the monster fights on the character's side, so it is never fought nor waited for.</summary>
    public static bool IsHelper(int monsterVNum) => Helpers.Contains(monsterVNum);
}
