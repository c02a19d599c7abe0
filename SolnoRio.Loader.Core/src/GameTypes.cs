namespace SolnoRio.Loader.Core;

/// <summary>
/// Instant combat's channel plan. A character of level 80 or above belongs on
/// channel 1, one below it on channels 2 and 3. Shortly before each even hour
/// the ones that do not fit are moved, and some minutes after it they go back
/// to the channel they came from.
/// </summary>
public static class InstantCombatChannel
{
    /// <summary>How long before the even hour the move starts.</summary>
    public const int LeadMinutes = 5;

    public const int LastMoveMinutes = 1;

    /// <summary>How long after the even hour the return waits.</summary>
    public const int BackAfterMinutes = 3;

    /// <summary>Up to this many channel change lines are sent at once.</summary>
    public const int AtOnce = 3;

    /// <summary>The level from which channel 1 is the one to be on.</summary>
    public const int ChannelOneLevel = 80;

    /// <summary>
    /// Whether the level is allowed on the channel. Channel 1 is for a
    /// character of level <see cref="ChannelOneLevel"/> and above, channels 2
    /// and 3 for the ones below it.
    /// </summary>
    public static bool Fits(int level, int channel)
    {
        // Exactly 80 already belongs on channel 1. A channel other than 1, 2 or 3 fits no level,
        // so a move sends such a character away too.
        if (level >= ChannelOneLevel)
        {
            return channel == 1;
        }

        return channel is 2 or 3;
    }

    /// <summary>
    /// The channel the move sends it to. Nothing is picked: channel 2 for a
    /// level below 80, channel 1 at 80 and above — the channel it had left
    /// does not decide it.
    /// </summary>
    public static int For(int level) => level < ChannelOneLevel ? 2 : 1;

    /// <summary>The beginning of the next even hour after <paramref name="local"/>, in its kind.</summary>
    public static DateTime Next(DateTime local)
    {
        var hour = local.Date.AddHours(local.Hour);

        // Truncated to the hour, then moved on 2 hours from an even hour and 1 from an odd one. So
        // 13:40 gives 14:00, and 14:10 and 14:00 both give 16:00. Date and AddHours keep the Kind
        // of local.
        return hour.AddHours(local.Hour % 2 is 0 ? 2 : 1);
    }

    /// <summary>
    /// Within <see cref="LeadMinutes"/> of the end of an odd hour, its last
    /// minute left out. This interval belongs to the odd hour.
    /// </summary>
    public static bool Leading(DateTime local) =>
        local.Hour % 2 is 1 && local.Minute >= 60 - LeadMinutes && local.Minute < 60 - LastMoveMinutes;

    /// <summary>
    /// Outside the lead-up to the even hour and outside the first
    /// <see cref="BackAfterMinutes"/> after it.
    /// </summary>
    public static bool Returning(DateTime local) =>
        (local.Hour % 2 is not 1 || local.Minute < 60 - LeadMinutes)
        && (local.Hour % 2 is not 0 || local.Minute >= BackAfterMinutes);

    /// <summary>
    /// What the channel list says right now, at most <paramref name="slots"/>
    /// commands of it, lowest pid first.
    /// </summary>
    public static IReadOnlyList<Move> Moves(IEnumerable<Account> accounts, DateTime local, int slots)
    {
        ArgumentNullException.ThrowIfNull(accounts);

        // Zero or fewer slots returns nothing without enumerating accounts.
        if (slots <= 0)
        {
            return [];
        }

        // With LeadMinutes 5, moves happen at minutes 55 to 58 of an odd hour, for example 13:55
        // to 13:58. At 13:59 and at 14:00 to 14:02 neither branch runs and nothing is returned.
        // Any other time is return time, so a free account whose channel differs from its known
        // origin is sent back whenever that is.
        var moves = Leading(local)
            ? accounts
                .Where(account => account.Free && account.Channel is not null && account.Level is not null
                    && !Fits(account.Level.Value, account.Channel.Value))
                .Select(account => new Move(account.Pid, For(account.Level!.Value), Back: false))
            : Returning(local)
                ? accounts
                    .Where(account => account.Free
                        && account.Channel is not null && account.Origin is not null
                        && account.Channel != account.Origin)
                    .Select(account => new Move(account.Pid, account.Origin!.Value, Back: true))
                : (IEnumerable<Move>)[];

        // Pid order with a fixed cut means repeated calls keep offering the same lowest pids until
        // their channel changes. Higher pids wait for free slots.
        return [.. moves.OrderBy(move => move.Pid).Take(slots)];
    }

    /// <param name="To">The channel that is to be switched to.</param>
    /// <param name="Back">The change back after the move, to the channel it came from.</param>
    public sealed record Move(int Pid, int To, bool Back);

    /// <param name="Channel">
    /// On which channel it is. <c>null</c> when nothing says.
    /// </param>
    /// <param name="Free">Whether it may be moved now.</param>
    /// <param name="Origin">
    /// Where it was before the move — what the return after the even hour
    /// brings it back to. <c>null</c> when it is not known.
    /// </param>
    public sealed record Account(int Pid, int? Channel, bool Free, int? Level, int? Origin = null);
}

/// <summary>
/// Items no bot may take: the amulets 180–184.
/// </summary>
public static class InstantCombatDrops
{
    public const int FirstAmulet = 180;
    public const int LastAmulet = 184;

    /// <summary>
    /// Both ends are included: 180 and 184 are banned, 185 is not.
    /// </summary>
    public static bool Banned(int itemVNum) => itemVNum is >= FirstAmulet and <= LastAmulet;

    /// <summary>
    /// Whether every nearby player is on the team's list — a name that is not
    /// on it means another player is there.
    /// </summary>
    public static bool AmongOurs(IReadOnlyList<NearbyPlayer> players, IReadOnlySet<long> ours)
    {
        ArgumentNullException.ThrowIfNull(players);
        ArgumentNullException.ThrowIfNull(ours);

        // Players are matched by Id. An empty player list gives true.
        return players.All(player => ours.Contains(player.Id));
    }
}

/// <summary>
/// Which level band holds which monster, one band per list — 80, 70, 60, 50,
/// 40 and what is below them — and one row for every wave, read from the
/// embedded monster list.
/// </summary>
public static class InstantCombatMonsters
{
    /// <summary>
    /// Descending order is required because Band takes the first entry the level reaches, so 75
    /// falls in 70 and 39 in 1. A level below 1 reaches none and gets the default, 1.
    /// </summary>
    private static readonly int[] Bands = [80, 70, 60, 50, 40, 1];

    /// <summary>
    /// Read once, on first use. If no resource is embedded under exactly this name, the stream is
    /// null and every level has no lists, so Counts goes by summoned alone.
    /// </summary>
    private static readonly Lazy<Dictionary<int, Dictionary<int, int[]>>> Lists
        = new(static () => Read(
            typeof(InstantCombatMonsters).Assembly.GetManifestResourceStream("instant-combat-monsters.txt")));

    /// <summary>The band a level falls in — its own list, or the one below it.</summary>
    public static int Band(int level) => Bands.FirstOrDefault(band => level >= band, 1);

    /// <summary>
    /// Everything on a level's lists, or <c>null</c> for a band that has no
    /// lists.
    /// </summary>
    public static IReadOnlySet<int>? Of(int level)
    {
        if (!Lists.Value.TryGetValue(Band(level), out var lists))
        {
            return null;
        }

        // All waves are merged into a new set on every call.
        return lists.Values.SelectMany(static wave => wave).ToHashSet();
    }

    /// <summary>The wave of the band's lists a monster is on, or <c>null</c>.</summary>
    public static int? WaveOf(int level, int vnum) => Lists.Value.TryGetValue(Band(level), out var lists)
        && lists.FirstOrDefault(wave => wave.Value.Contains(vnum)) is { Value: not null } hit
            ? hit.Key
            : null;

    /// <summary>
    /// Whether a monster counts: on the lists of its level, or — for a level
    /// without lists — anything <paramref name="summoned"/> does not flag.
    /// </summary>
    public static bool Counts(int level, int vnum, Func<int, bool>? summoned)
    {
        var list = Of(level);

        // A band with lists ignores summoned. Without lists and with no summoned given, every
        // monster counts.
        return list is null ? summoned is null || !summoned(vnum) : list.Contains(vnum);
    }

    /// <summary>
    /// The list's form: every line has a band, a wave and at least one
    /// monster; <c>#</c> starts a comment, and a line with anything else is
    /// skipped.
    /// </summary>
    public static Dictionary<int, Dictionary<int, int[]>> Read(Stream? stream)
    {
        var lists = new Dictionary<int, Dictionary<int, int[]>>();

        if (stream is null)
        {
            return lists;
        }

        // Disposing the reader also closes the stream passed in.
        using var reader = new StreamReader(stream);

        while (reader.ReadLine() is { } line)
        {
            // Text after '#' is dropped. NumberStyles.None accepts plain digits only, so a sign, a
            // decimal point or a word becomes -1, and the whole line is then skipped.
            var fields = line.Split('#')[0]
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(field => int.TryParse(field, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : -1)
                .ToArray();

            if (fields.Length < 3 || fields.Any(field => field < 0))
            {
                continue;
            }

            if (!lists.TryGetValue(fields[0], out var waves))
            {
                lists[fields[0]] = waves = [];
            }

            // A later line for the same band and wave replaces the earlier monsters rather than
            // adding to them.
            waves[fields[1]] = fields[2..];
        }

        return lists;
    }
}

/// <summary>
/// Where the members of the team are put during instant combat: spread across
/// the walkable part of the place the leader is in, rather than stacked on top
/// of one another. The place is the part that is reachable from the leader,
/// not the whole map.
/// </summary>
public static class InstantCombatPlaces
{
    public const int SpreadGap = 5;

    /// <summary>
    /// How far from the square nearest the middle of the reachable part a
    /// centre place may be.
    /// </summary>
    public const int CentreRadius = 10;

    /// <summary>
    /// Closer than this to a square already given, another square is used
    /// first.
    /// </summary>
    public const int RestGap = 2;

    /// <summary>
    /// The matchup for the members of the team: each one to its own square of
    /// the place the leader is in, spread as far apart as the ground allows.
    /// </summary>
    public static IReadOnlyDictionary<int, Position> Spread(
        MapGrid grid, Position from, IReadOnlyList<int> members, int seed)
    {
        ArgumentNullException.ThrowIfNull(members);

        var cells = Reachable(grid, from);
        // The same seed, grid, start and members give the same layout.
        var random = new Random(seed);

        // SpreadPlace returns null only when nothing is reachable. Assign then stops at the first
        // member and the result is empty.
        return Assign(members, taken => SpreadPlace(cells, taken, random)!);
    }

    /// <summary>
    /// The same for "come here": each member to a square within
    /// <see cref="CentreRadius"/> of the middle of the place the leader is in.
    /// </summary>
    public static IReadOnlyDictionary<int, Position> AroundCentre(
        MapGrid grid, Position from, IReadOnlyList<int> members)
    {
        ArgumentNullException.ThrowIfNull(members);

        var cells = Reachable(grid, from);

        // Only squares within CentreRadius are used, at most 21 by 21 = 441. Members after those
        // run out get no place.
        return Assign(members, taken => CentrePlace(cells, taken)!);
    }

    /// <summary>
    /// Where a member is put: prefer the passable square farthest from the
    /// places already taken — capped at twenty cells, beyond which a random
    /// one of them wins — a random one when there is nowhere taken yet.
    /// </summary>
    public static Position? SpreadPlace(
        IReadOnlyList<Position> cells, IReadOnlyCollection<Position> taken, Random random)
    {
        ArgumentNullException.ThrowIfNull(cells);
        ArgumentNullException.ThrowIfNull(taken);
        ArgumentNullException.ThrowIfNull(random);

        if (cells.Count is 0)
        {
            return null;
        }

        // The first member has nothing to keep away from, so any reachable square may be picked.
        if (taken.Count is 0)
        {
            return cells[random.Next(cells.Count)];
        }

        // The score is the distance to the nearest taken square, capped at 20. Squares 25 and 30
        // away both score 20, and the random key picks between them. A taken square scores 0 but
        // remains a candidate, so once every square is taken, members share one.
        return cells
            .Select(cell => (Cell: cell, Score: taken.Min(other => Distance(cell, other))))
            .OrderByDescending(scored => Math.Min(scored.Score, 20))
            .ThenBy(_ => random.Next())
            .First().Cell;
    }

    /// <summary>
    /// A square close to the middle of the reachable squares: the reachable
    /// square nearest that middle is the centre, and the place is chosen
    /// around it by <see cref="Near"/>.
    /// </summary>
    public static Position? CentrePlace(IReadOnlyList<Position> cells, IReadOnlyCollection<Position> taken)
    {
        ArgumentNullException.ThrowIfNull(cells);

        if (cells.Count is 0)
        {
            return null;
        }

        // Math.Round rounds halves to even, so an average X of 2.5 gives 2 and 3.5 gives 4. The
        // middle may be blocked or unreachable, which is why the nearest reachable square becomes
        // the centre.
        var middle = new Position(
            (int)Math.Round(cells.Average(cell => cell.X)),
            (int)Math.Round(cells.Average(cell => cell.Y)));

        // Ties go by Y, then X, so the same cells always give the same centre.
        var byDistance = cells.OrderBy(cell => Distance(cell, middle)).ThenBy(cell => cell.Y).ThenBy(cell => cell.X);

        return Near(cells, byDistance.First(), CentreRadius, taken);
    }

    /// <summary>
    /// Whether <paramref name="member"/> of an assignment is the one standing closest
    /// to <paramref name="x"/>,<paramref name="y"/>, with ties broken towards
    /// the lower member, so two squares one cell apart cannot swap the call
    /// between themselves. A member that has no place always counts as in its
    /// part.
    /// </summary>
    public static bool InItsPart(IReadOnlyDictionary<int, Position> places, int member, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(places);

        if (!places.TryGetValue(member, out var mine))
        {
            return true;
        }

        var at = new Position(x, y);
        var distance = Distance(mine, at);

        // Ties go to the lower key: if members 3 and 7 are both 4 away from the point, it belongs
        // to 3.
        return places.All(other => other.Key == member
            || Distance(other.Value, at) > distance
            || (Distance(other.Value, at) == distance && other.Key > member));
    }

    /// <summary>
    /// The matchup for the whole team: each member to its own square, in
    /// member order; the ones that are not placed — the ground ran out before
    /// them — get none.
    /// </summary>
    private static Dictionary<int, Position> Assign(
        IReadOnlyList<int> members, Func<IReadOnlyCollection<Position>, Position> next)
    {
        var assigned = new Dictionary<int, Position>();

        // Duplicates collapse, and members are placed in ascending id order whatever the input
        // order, so lower ids choose first.
        foreach (var member in members.Distinct().Order())
        {
            // assigned.Values is a live view, so each call sees every square given so far. The
            // first member without a square ends the loop, and no later member is tried.
            if (next(assigned.Values) is not { } cell)
            {
                break;
            }

            assigned[member] = cell;
        }

        return assigned;
    }

    /// <summary>
    /// The square within <paramref name="radius"/> of the centre, closest to
    /// it, that is at least <see cref="RestGap"/> from every square taken;
    /// failing that, the closest one no other member was given; failing that,
    /// none.
    /// </summary>
    private static Position? Near(
        IReadOnlyList<Position> cells, Position centre, int radius, IReadOnlyCollection<Position> taken)
    {
        ArgumentNullException.ThrowIfNull(taken);

        var byDistance = cells
            .Where(cell => Distance(cell, centre) <= radius)
            .OrderBy(cell => Distance(cell, centre)).ThenBy(cell => cell.X);

        // The first pass wants distance 2 or more from every taken square, so not on one and not
        // next to one. The second pass accepts a neighbour but never a taken square itself.
        return byDistance.FirstOrDefault(cell => taken.All(other => Distance(cell, other) >= RestGap))
            ?? byDistance.FirstOrDefault(cell => !taken.Contains(cell));
    }

    /// <summary>
    /// The squares of the place: reachable on foot from
    /// <paramref name="from"/>, where <paramref name="from"/> itself is — if
    /// it is not walkable, the nearest square that is.
    /// </summary>
    public static Position[] Reachable(MapGrid grid, Position from)
    {
        ArgumentNullException.ThrowIfNull(grid);

        // Rings 0 to 3 are tried in turn, each row by row, so the start wins when passable.
        // Nothing more than 3 squares away is searched, and no passable square there gives an
        // empty place.
        var seed = Enumerable.Range(0, 4)
            .SelectMany(ring => Ring(from, ring))
            .FirstOrDefault(cell => grid.Passable(cell.X, cell.Y));

        if (seed is null)
        {
            return [];
        }

        // The flat index y * Width + x is used only after Passable returns true. This relies on
        // Passable being false for any coordinate outside the grid.
        var seen = new bool[grid.Width * grid.Height];
        var queue = new Queue<Position>([seed]);
        seen[seed.Y * grid.Width + seed.X] = true;

        var cells = new List<Position>();

        while (queue.Count > 0)
        {
            var cell = queue.Dequeue();
            cells.Add(cell);

            for (var dy = -1; dy <= 1; dy++)
            {
                for (var dx = -1; dx <= 1; dx++)
                {
                    var x = cell.X + dx;
                    var y = cell.Y + dy;

                    // All eight neighbours count, diagonals included, which matches Distance.
                    if ((dx != 0 || dy != 0)
                        && grid.Passable(x, y)
                        && !seen[y * grid.Width + x])
                    {
                        seen[y * grid.Width + x] = true;
                        queue.Enqueue(new Position(x, y));
                    }
                }
            }
        }

        return [.. cells];
    }

    /// <summary>
    /// Ring 0 is the centre alone, and ring r is the border of a (2r+1)-wide square, 8r cells.
    /// </summary>
    private static IEnumerable<Position> Ring(Position centre, int ring)
    {
        for (var dy = -ring; dy <= ring; dy++)
        {
            for (var dx = -ring; dx <= ring; dx++)
            {
                if (Math.Max(Math.Abs(dx), Math.Abs(dy)) == ring)
                {
                    yield return new Position(centre.X + dx, centre.Y + dy);
                }
            }
        }
    }

    /// <summary>
    /// A diagonal step counts as 1, so (0,0) to (3,1) is 3.
    /// </summary>
    private static int Distance(Position a, Position b) =>
        Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
}
