using System.Globalization;
using System.IO;

namespace SolnoRio.Loader.Core;

/// <summary>
/// One line of the timetable shipped with the app: a game's start and optional end, its channels
/// and the days it runs on.
/// </summary>
public sealed record EventSlot(
    string Game,
    bool DuringEvent,
    TimeOnly Start,
    TimeOnly? End,
    IReadOnlyList<int> Channels,
    IReadOnlyList<DayOfWeek> Days);

/// <summary>
/// Looks up a game's slots in the bundled timetable and its next start on the NosTale clock.
/// </summary>
public static class EventSchedule
{
    /// <summary>
    /// Read once, on first use; a missing resource gives an empty timetable, and a parse error is
    /// rethrown on every later use.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<EventSlot>> All = new(() => Read(
        typeof(EventSchedule).Assembly.GetManifestResourceStream("event-schedule.txt")));

    /// <summary>The timetable key of the event behind <c>game.invitation</c>. An event without a timetable is not offered at all.</summary>
    public static string? Game(int invitationType) => invitationType switch
    {
        1 => "instant_combat",
        51 => "instant_combat_asgobas",
        8 => "rainbow_battle",
        4 => "miniraid_sheep_farm",
        _ => null,
    };

    /// <summary>A game's slots from the timetable, leaving out those marked as running during an event.</summary>
    public static IReadOnlyList<EventSlot> Slots(string game)
    {
        var slots = new List<EventSlot>();
        slots.AddRange(All.Value.Where(slot => slot.Game == game && !slot.DuringEvent));
        return slots;
    }

    /// <summary>
    /// The next time <paramref name="game"/> starts at or after <paramref name="nostaleNow"/>, read on
    /// the NosTale clock, looking up to a week ahead; null when its timetable offers no slot.
    /// </summary>
    public static (DateTime Start, EventSlot Slot)? Next(string game, DateTime nostaleNow)
    {
        var slots = Slots(game);
        // Eight days: every weekday is reached at least once, and today's earlier hours again a week later.
        for (var day = 0; day <= 7; day++)
        {
            var candidate = nostaleNow.Date.AddDays(day);
            var start = slots
                .Where(slot => slot.Days.Count == 0 || slot.Days.Contains(candidate.DayOfWeek))
                .Select(slot => (At: candidate + slot.Start.ToTimeSpan(), Slot: slot))
                .Where(start => start.At >= nostaleNow)
                .OrderBy(start => start.At)
                .FirstOrDefault();
            // With no match the default tuple has a null Slot, so the search moves on to the next
            // day.
            if (start.Slot is not null) return start;
        }
        return null;
    }

    /// <summary>
    /// NosTale's clock: the French time, read from the Europe/Paris zone; where that zone cannot be
    /// found, a fixed offset of one hour from UTC.
    /// </summary>
    public static DateTime NosTaleTime(DateTimeOffset utcNow)
    {
        try
        {
            var french = TimeZoneInfo.FindSystemTimeZoneById("Europe/Paris");
            return TimeZoneInfo.ConvertTime(utcNow, french).DateTime;
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // A fixed offset: unlike the zone, it does not move to summer time.
            return utcNow.ToOffset(TimeSpan.FromHours(1)).DateTime;
        }
    }

    public static IReadOnlyList<EventSlot> Read(Stream? stream)
    {
        if (stream is null) return [];
        using var reader = new StreamReader(stream);
        var slots = new List<EventSlot>();
        while (reader.ReadLine() is { } line)
        {
            // Text after '#' is ignored; fields are game, a marker where "event" means
            // during-event, hours as start or start-end, channels, and optional day names.
            var fields = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank and comment-only lines have fewer than four fields and are skipped.
            if (fields.Length < 4) continue;
            var hours = fields[2].Split('-');
            slots.Add(new EventSlot(
                fields[0], fields[1] == "event",
                TimeOnly.ParseExact(hours[0], "HH:mm", CultureInfo.InvariantCulture),
                hours.Length > 1 ? TimeOnly.ParseExact(hours[1], "HH:mm", CultureInfo.InvariantCulture) : null,
                [.. fields[3].Split(',').Select(channel => int.Parse(channel, CultureInfo.InvariantCulture))],
                fields.Length > 4 ? [.. fields[4].Split(',').Select(day => Enum.Parse<DayOfWeek>(day))] : []));
        }
        return slots;
    }
}
