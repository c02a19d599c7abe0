namespace SolnoRio.Loader.Core;

/// <summary>The map each time-space quest is run on.</summary>
public static class QuestTimeSpaces
{
    private static readonly Dictionary<int, int> Maps = new()
    {
        [3022] = 86,
        [3061] = 26,
        [3075] = 28, [3082] = 29, [3089] = 30, [3092] = 31,
        [3096] = 101,
    };

    /// <summary>
    /// Returns null for any quest not in the table. No other lookup is tried.
    /// </summary>
    public static int? MapOf(int quest) => Maps.TryGetValue(quest, out var map) ? map : null;
}
