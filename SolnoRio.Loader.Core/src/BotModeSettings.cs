namespace SolnoRio.Loader.Core;

/// <summary>What the bot modes read from the settings.</summary>
public static class BotModeSettings
{
    /// <summary>The events page's switch of each invitation type the accounts may join, in the order they are answered.</summary>
    public static IReadOnlyList<(int Type, string Key)> Events { get; } =
    [
        (1, "events.instantCombat"),
        (51, "events.instantCombatAsgobas"),
        (8, "events.rainbowBattle"),
        (4, "events.sheepFarm"),
    ];

    /// <summary>The invitation types the accounts join: those whose switch is on.</summary>
    public static IReadOnlyList<int> JoinedTypes(ISettingValues values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return [.. Events.Where(joined => values.Toggle(joined.Key)).Select(joined => joined.Type)];
    }
}
