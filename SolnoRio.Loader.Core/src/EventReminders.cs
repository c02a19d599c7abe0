using System.Globalization;

namespace SolnoRio.Loader.Core;

/// <summary>«20:00 rainbow, 21:30 miniraid» → chime times; the sound fires the lead minutes before.</summary>
public sealed record ReminderEntry(TimeOnly Time, string Name);

/// <summary>
/// Turns a typed list into reminder entries and picks which of them chime between two wake-ups.
/// </summary>
public static class EventReminders
{
    // Parse returns the entries in the order they were written: the notifications are chronological
    // by construction, not by list position.

    /// <summary>The most events one line can chime for.</summary>
    public const int MaxEntries = 48;

    /// <summary>The longest name that reads cleanly on the card.</summary>
    public const int MaxNameLength = 40;

    /// <summary>The largest lead the option offers, in minutes.</summary>
    public const int MaxLeadMinutes = 60;

    /// <summary>The widest gap between two wake-ups that still counts as a late tick; beyond it the
    /// machine slept through the window and <see cref="Due"/> stays silent.</summary>
    public static readonly TimeSpan MaxGap = TimeSpan.FromMinutes(5);

    public static IReadOnlyList<ReminderEntry> Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var entries = new List<ReminderEntry>();
        // Commas, semicolons and line breaks all separate entries; blank pieces vanish, so empty
        // text gives an empty list.
        foreach (var raw in text.Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Only the first space splits time from name, so "21:30 mini raid" keeps the name
            // "mini raid".
            var space = raw.IndexOf(' ', StringComparison.Ordinal);
            var time = space < 0 ? raw : raw[..space];
            var name = space < 0 ? string.Empty : raw[(space + 1)..].Trim();

            if (!TimeOnly.TryParseExact(time, ["H:mm", "HH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
                throw new ArgumentException($"\"{raw}\": start each entry with a time like 20:00, then the event's name.");
            if (name.Length == 0 || name.Length > MaxNameLength)
                throw new ArgumentException($"\"{raw}\": give the event a name of at most {MaxNameLength} letters after the time.");

            entries.Add(new ReminderEntry(value, name));
        }

        // Counted after parsing, so a malformed entry is reported before too many entries.
        if (entries.Count > MaxEntries) throw new ArgumentException($"At most {MaxEntries} events can be reminded.");
        return entries;
    }

    /// <summary>
    /// The events whose chime falls after <paramref name="previous"/> and at or before
    /// <paramref name="now"/>, ordered by chime; a chime rings <paramref name="leadMinutes"/> before
    /// the event's time.
    /// </summary>
    public static IReadOnlyList<string> Due(IReadOnlyList<ReminderEntry> entries, int leadMinutes, DateTime previous, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(entries);
        if (leadMinutes is < 0 or > MaxLeadMinutes) throw new ArgumentOutOfRangeException(nameof(leadMinutes));

        // A window this wide is not a tick that was late: the app was asleep, and an event reminder
        // announcing a program's return is worse than saying nothing.
        if (now <= previous || now - previous > MaxGap) return [];

        var due = new List<(DateTime At, string Line)>();
        foreach (var entry in entries)
            // the following day too: an event just after midnight chimes on the day before
            foreach (var day in new[] { previous.Date, previous.Date.AddDays(1) })
            {
                var at = day + entry.Time.ToTimeSpan();
                // Example: 00:10 on the following day with a 15-minute lead chimes at 23:55 on
                // previous's own date.
                var chime = at.AddMinutes(-leadMinutes);
                // Open at previous, closed at now: a chime on the boundary rings in exactly one of
                // two back-to-back calls.
                if (chime > previous && chime <= now)
                    due.Add((chime, leadMinutes == 0
                        ? $"{entry.Name} starts now ({entry.Time.ToString("HH:mm", CultureInfo.InvariantCulture)})"
                        : $"{entry.Name} starts in {leadMinutes} minutes ({entry.Time.ToString("HH:mm", CultureInfo.InvariantCulture)})"));
            }

        var lines = new List<string>();
        // Sorted by chime, not list position; OrderBy is stable, so equal chimes keep their
        // written order.
        lines.AddRange(due.OrderBy(item => item.At).Select(item => item.Line));
        return lines;
    }
}
