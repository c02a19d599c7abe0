namespace SolnoRio.Loader.Core
{
    /// <summary>
    /// What one account does around the events and between them.
    /// </summary>
    public sealed record AutopilotOptions(
        bool LandOfDeath, string? First, string? Then, bool InstantCombat);

    /// <summary>
    /// Picks what an account does: the first mode it chose that can run now.
    /// </summary>
    public static class Autopilot
    {
        public const string LandOfDeathGame = "land_of_death";

        /// <summary>
        /// Until when, in the very time of the game, the Land of Death is open
        /// on the account's channel, <c>null</c> otherwise.
        /// </summary>
        public static DateTime? LandOfDeathUntil(DateTime nostaleNow, int channel) =>
            OpenUntil(EventSchedule.Slots(LandOfDeathGame), nostaleNow, channel);

        /// <summary>
        /// Gives the stop of the first window of a listed slot holding now on this channel. Slots
        /// with no End never open.
        /// </summary>
        public static DateTime? OpenUntil(
            IEnumerable<EventSlot> slots, DateTime nostaleNow, int channel)
        {
            ArgumentNullException.ThrowIfNull(slots);

            foreach (var slot in slots)
            {
                if (slot.End is not { } end) continue;
                if (!slot.Channels.Contains(channel)) continue;

                // Today's window, and yesterday's for one that runs past
                // midnight.
                foreach (var day in new[] { nostaleNow.Date, nostaleNow.Date.AddDays(-1) })
                {
                    var start = day + slot.Start.ToTimeSpan();
                    // An end at or before the start closes the next day. For 22:00–01:00 at 00:30,
                    // yesterday's window runs from 22:00 to today's 01:00. An end equal to the
                    // start gives 24 hours.
                    var stop = day.AddDays(end <= slot.Start ? 1 : 0) + end.ToTimeSpan();

                    // The weekday is the one the window opened on, so a Saturday slot past
                    // midnight still covers Sunday's first hours. No days listed: every day.
                    if (slot.Days.Count != 0 && !slot.Days.Contains(day.DayOfWeek)) continue;
                    if (nostaleNow >= start && nostaleNow < stop) return stop;
                }
            }

            return null;
        }

        /// <summary>
        /// The Instant Combat starts every even hour: true from five minutes
        /// before until three minutes after.
        /// </summary>
        public static bool InstantCombatSoon(DateTime nostaleNow) =>
            nostaleNow.Hour % 2 == 1 && nostaleNow.Minute >= 55 ||
            nostaleNow.Hour % 2 == 0 && nostaleNow.Minute < 3;

        /// <summary>
        /// The stretch between two events the time falls in, by its start: one starts when the
        /// Instant Combat is over (three minutes past an even hour), and one when the Land of Death
        /// closes on the channel. Late is true for a stretch the Land of Death's close started.
        /// </summary>
        public static (DateTime Start, bool Late) Period(DateTime nostaleNow, int? channel)
        {
            var combatOver = nostaleNow.Date.AddHours(nostaleNow.Hour - nostaleNow.Hour % 2).AddMinutes(3);
            if (combatOver > nostaleNow) combatOver = combatOver.AddHours(-2);
            DateTime? closed = null;
            foreach (var slot in channel is { } ch ? EventSchedule.Slots(LandOfDeathGame).Where(slot => slot.Channels.Contains(ch)) : [])
            {
                if (slot.End is not { } end) continue;
                // Yesterday's window too, for one that closed past midnight.
                foreach (var day in new[] { nostaleNow.Date, nostaleNow.Date.AddDays(-1) })
                {
                    if (slot.Days.Count != 0 && !slot.Days.Contains(day.DayOfWeek)) continue;
                    var stop = day.AddDays(end <= slot.Start ? 1 : 0) + end.ToTimeSpan();
                    if (stop <= nostaleNow && (closed is null || stop > closed)) closed = stop;
                }
            }
            return closed is { } at && at > combatOver ? (at, true) : (combatOver, false);
        }

        public static IReadOnlyList<string> Fillers { get; } =
            ["Quest", "Combat", "Raids", "Minigame", "Manual"];

        /// <summary>
        /// What the account does now, and why in a line of a log.
        /// </summary>
        public static (string Mode, string Reason) Choose(
            AutopilotOptions options, int? level, int? channel,
            DateTime nostaleNow, IReadOnlySet<string> ended)
        {
            ArgumentNullException.ThrowIfNull(options);
            ArgumentNullException.ThrowIfNull(ended);

            // A null level fails the lifted comparison. Ended is checked under "LoD", not the
            // schedule's game name.
            if (options.LandOfDeath && level >= EventModeOptions.LandOfDeathLevel && channel is { } ch &&
                !ended.Contains(LandOfDeath) &&
                LandOfDeathUntil(nostaleNow, ch) is { } until)
                return (LandOfDeath, $"the Land of Death is open on channel {ch} until {until:HH:mm}");

            // Checked ahead of the activities so none of them runs into the start.
            if (options.InstantCombat && InstantCombatSoon(nostaleNow))
                return (Manual, "the Instant Combat starts in a few minutes: the account waits for it out of any mode");

            // Order is priority: First, then Then. Manual stops the scan even when ended. A null
            // or unknown mode fails Fillers.Contains and is skipped before the ended lookup.
            foreach (var mode in new[] { options.First, options.Then })
            {
                if (mode == Manual) return (Manual, "no activity between the events");
                if (!Fillers.Contains(mode) || ended.Contains(mode!)) continue;

                return (mode!, mode == options.First
                    ? "between the events"
                    : $"{options.First} stopped: the next activity until the next event");
            }

            return (Manual, "every activity stopped: waiting for the next event");
        }

        private const string LandOfDeath = "LoD";
        private const string Manual = "Manual";
    }

    /// <summary>
    /// Tells which failures of a command pass for transient.
    /// </summary>
    public static class AutoRetry
    {
        // The causes of a failure that a retry may outlive.
        private static readonly HashSet<string> Transient = new(StringComparer.Ordinal)
        {
            "rate_limited", "stale_context", "busy", "timeout",
            "queue_full", "not_in_world", "send_failed"
        };

        /// <summary>
        /// Whether a failed command's status line carries a cause that passes
        /// for transient.
        /// </summary>
        public static bool MayPass(string? reason) =>
            reason is not null && Transient.Contains(reason);
    }
}
