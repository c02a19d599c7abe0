using System.Globalization;
using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Core;

/// <summary>
/// A list of game numbers as it is typed in a setting ("100, 102"): the names of the numbers in it,
/// and the list with one more number.
/// </summary>
public static class NumberListHint
{
    static readonly char[] Separators = [',', ';', ' '];

    /// <summary>The names of the numbers in <paramref name="text"/> that <paramref name="table"/> knows, joined by commas.</summary>
    public static string Describe(string text, NameTable table, GameNames names)
    {
        var found = new List<string>();
        foreach (var part in (text ?? string.Empty).Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var number)) continue;
            var name = table switch
            {
                NameTable.Monster => names.MonsterName(number),
                NameTable.Map => names.Map(number),
                NameTable.Skill => names.Skill(number),
                NameTable.Item => names.Item(number),
                _ => null,
            };
            if (name is not null) found.Add(name);
        }
        return string.Join(", ", found);
    }

    /// <summary>The list with <paramref name="number"/> at its end: "7" from nothing, "7, 9" from "7".</summary>
    public static string Append(string text, int number)
    {
        var kept = (text ?? string.Empty).TrimEnd(Separators);
        var added = number.ToString(CultureInfo.InvariantCulture);
        return kept.Length == 0 ? added : kept + ", " + added;
    }
}
