using System.Text.RegularExpressions;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The cleaning half of the support report: what every line loses before it leaves the machine.
/// Error reports clean their texts with it too.
/// </summary>
public static partial class SupportReport
{
    public const string Removed = "[removed]";

    public static string Clean(string line, IReadOnlyList<string> names)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(names);
        var cleaned = line;
        foreach (var name in names)
            { cleaned = cleaned.Replace(name, Removed, StringComparison.OrdinalIgnoreCase); }
        // Webhooks are removed before tokens so the whole URL goes, not just its token part.
        cleaned = NameField().Replace(cleaned, "\"$1\":\"" + Removed + "\"");
        cleaned = Webhook().Replace(cleaned, Removed);
        cleaned = UserFolder().Replace(cleaned, "$1" + Removed);
        cleaned = Mail().Replace(cleaned, Removed);
        cleaned = NetworkAddress().Replace(cleaned, Removed);
        cleaned = DiscordId().Replace(cleaned, Removed);
        return Token().Replace(cleaned, Removed);
    }

    /// <summary>
    /// Keys with a name-like word are masked, except keys starting with map, skill, item and so on.
    /// Only string values are matched, and the key is kept.
    /// </summary>
    [GeneratedRegex("\"((?![Mm]ap|[Ss]kill|[Ii]tem|[Mm]onster|[Nn]pc|[Ff]ile|[Pp]ipe|[Mm]ode|[Ee]vent|[Qq]uest)"
        + @"\w*(?:[Nn]ame|[Ss]ender|[Ff]rom|[Pp]layer|[Cc]haracter|[Ss]eller|[Ss]peaker|[Nn]ick|[Aa]ccount|[Ll]ogin|[Uu]ser)\w*)"
        + @"\""\s*:\s*\""(?:[^\""\\]|\\.)*\""")]
    private static partial Regex NameField();

    [GeneratedRegex(@"https?://(?:\w+\.)?discord(?:app)?\.com/api/webhooks/[^\s""]+", RegexOptions.IgnoreCase)]
    private static partial Regex Webhook();

    /// <summary>
    /// The Users or home prefix is kept, including JSON-doubled backslashes, and only the next
    /// folder name is removed.
    /// </summary>
    [GeneratedRegex(@"((?:Users|home)(?:\\\\|\\|/)+)[^\\/""\s]+", RegexOptions.IgnoreCase)]
    private static partial Regex UserFolder();

    [GeneratedRegex(@"[\w.+-]+@[\w-]+\.[\w.-]+")]
    private static partial Regex Mail();

    /// <summary>
    /// Any dotted four-part number matches, versions included.
    /// </summary>
    [GeneratedRegex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b")]
    private static partial Regex NetworkAddress();

    [GeneratedRegex(@"\b\d{17,20}\b")]
    private static partial Regex DiscordId();

    // Runs of 32 or more token characters mixing digits and letters.
    [GeneratedRegex(@"(?=[A-Za-z0-9_+=-]*\d)(?=[A-Za-z0-9_+=-]*[A-Za-z])[A-Za-z0-9_+=-]{32,}")]
    private static partial Regex Token();
}
