namespace SolnoRio.Loader.Core;

/// <summary>
/// The shared book of where the bot's characters stand: each one's place, its game group, and
/// whether it leads that group or the bot's. Every account notes itself and reads the others; an
/// entry older than <see cref="FreshMs"/> is not read.
/// </summary>
public sealed class GroupBook
{
    public const long FreshMs = 10_000;

    private readonly Lock _gate = new();
    private readonly Dictionary<int, Entry> _entries = new();

    /// <summary>Where a quest stands in the story; without it the quest number is its rank.</summary>
    public Func<int, long>? StoryRank { get; init; }

    /// <summary>Notes where a character stands now: its game group (0 for none), whether it leads that group, and whether it leads the bot's.</summary>
    public void Note(int character, GroupPlace place, int group, bool leadsGroup, bool leadsBot, long now)
    {
        lock (_gate)
            _entries[character] = new Entry(place, group, leadsGroup, leadsBot, now);
    }

    /// <summary>Where the bot's leader stands, for any other character; null when none is noted lately.</summary>
    public GroupPlace? BotAnchor(int self, long now)
        => Fresh(now).Where(entry => entry.Key != self && entry.Value.LeadsBot)
            .OrderBy(entry => entry.Key).Select(entry => (GroupPlace?)entry.Value.Place).FirstOrDefault();

    /// <summary>Whether the character was last noted in a game group.</summary>
    public bool InGroup(int self)
    {
        lock (_gate)
            return _entries.TryGetValue(self, out var entry) && entry.Group != 0;
    }

    /// <summary>Where the leader of the character's game group stands; null when the character leads it, or no leader is noted lately.</summary>
    public GroupPlace? Anchor(int self, long now)
    {
        var group = Group(self);
        return group == 0 ? null : Fresh(now).Where(entry => entry.Key != self && entry.Value.Group == group && entry.Value.LeadsGroup)
            .Select(entry => (GroupPlace?)entry.Value.Place).FirstOrDefault();
    }

    /// <summary>
    /// The spot the same-account characters on this map stack on: the one of the lowest character
    /// id, the character itself at <paramref name="at"/> included. Hold says the character is that
    /// one, so it stays where it is.
    /// </summary>
    public GroupSpread Stack(int self, IReadOnlySet<long> accounts, int map, Position at, int cells, long now)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(at);
        var (id, place) = Fresh(now)
            .Where(entry => entry.Key != self && accounts.Contains(entry.Key) && entry.Value.Place.Map == map)
            .Select(entry => (entry.Key, entry.Value.Place))
            .Append((self, new GroupPlace(map, at.X, at.Y, null, false)))
            .MinBy(entry => entry.Item1);
        return new GroupSpread(place, id == self, cells);
    }

    /// <summary>
    /// The member of the character's game group furthest behind in the story, when it is behind
    /// the character: its place, id and rank. Null when the character is furthest behind, or no
    /// member is on a quest.
    /// </summary>
    public (GroupPlace Behind, int Other, long Progress)? MostBehindOf(int self, long now)
    {
        var group = Group(self);
        if (group == 0) return null;
        var ranked = Fresh(now).Where(entry => entry.Value.Group == group && entry.Value.Place.Quest is not null)
            .Select(entry => (Id: entry.Key, entry.Value.Place, Rank: StoryRank?.Invoke(entry.Value.Place.Quest!.Value) ?? entry.Value.Place.Quest!.Value))
            .ToList();
        var own = ranked.FirstOrDefault(entry => entry.Id == self);
        var behind = ranked.Where(entry => entry.Id != self).OrderBy(entry => entry.Rank).ThenBy(entry => entry.Id).FirstOrDefault();
        return behind.Place.Quest is null || (own.Place.Quest is not null && own.Rank <= behind.Rank)
            ? null : (behind.Place, behind.Id, behind.Rank);
    }

    private int Group(int self)
    {
        lock (_gate)
            return _entries.TryGetValue(self, out var entry) ? entry.Group : 0;
    }

    private List<KeyValuePair<int, Entry>> Fresh(long now)
    {
        lock (_gate)
            return [.. _entries.Where(entry => now - entry.Value.AtMs <= FreshMs)];
    }

    private sealed record Entry(GroupPlace Place, int Group, bool LeadsGroup, bool LeadsBot, long AtMs);
}
