using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolnoRio.Loader.Core;

/// <summary>
/// Walking the character to the bot's game group, in its own map or through portals from another one.
/// </summary>
public sealed class GroupJoinRunner
{
    private const string CannotMove = "cannot_move";

    public const int NearCells = 3;
    public const int FollowCells = 10;
    public const long PlayerHoldMs = 30000L;
    public const long OwnWalkMs = 2500L;
    public const long OwnWalkPerCellMs = 500L;
    public const long TurnGapMs = 2000L;
    public const int StrayCells = 2;
    public const long GaveUpMs = 60000L;
    public const long StuckMs = 8000L;
    public const long JoinMs = 60000L;
    public const long StoneAskMs = 3000L;
    public const int MaxStoneAsks = 4;

    private readonly IPlatformServices _platform;
    private readonly AgentSession _session;
    private readonly GroupBook _book;
    private readonly Func<string, PortalGraph> _graphFor;
    private readonly Action<string> _learned;
    private readonly Func<long> _clock;

    private int _withBehindMap = -1;
    /// <summary>
    /// Half of long.MinValue stands for "never" without overflow: now minus it stays in range, so
    /// every "now - x &lt;= window" test is false and every "now &lt; x" hold has already passed.
    /// </summary>
    private long _withBehindAtMs = long.MinValue / 2;

    private TravelRunner? _travel;
    private int _travelTarget;

    private MapGrid? _grid;
    private GridCache? _gridCache;
    private (int Map, int X, int Y)? _lastPlace;
    private long _ownWalkUntilMs = long.MinValue / 2;
    private long _lastTurnAtMs = long.MinValue / 2;
    private Position? _walkGoal;
    private long _playerUntilMs = long.MinValue / 2;
    private long _noWayUntilMs = long.MinValue / 2;
    private (int Map, int X, int Y)? _goPlace;
    private long _goPlaceAtMs;
    private long _lastGoAtMs = long.MinValue / 2;
    private int _withAnchorMap = -1;
    private long _withAnchorAtMs = long.MinValue / 2;
    private int _stoneAsks;
    private long _stoneAskAtMs = long.MinValue / 2;
    private uint _answeredJoin;

    /// <summary>
    /// Whether the player has moved the character by hand recently enough that the runner holds off.
    /// </summary>
    public bool SteeredByThePlayer => _clock() < _playerUntilMs;

    /// <summary>
    /// Whether the character is still on the way to the bot's group.
    /// </summary>
    public bool OnTheWay(AgentSnapshot state)
    {
        var now = _clock();
        // While the player holds the character, or after the runner gave up, the character is
        // never reported as on the way.
        if (now < _playerUntilMs || now < _noWayUntilMs) return false;

        var self = state.Identity.Value;
        var map = state.Map.Value;
        var position = state.Position.Value;
        if (self is null || map is null || position is null) return false;

        // On map 150 only the group anchor counts, as in TickAsync.
        var anchor = (map.Id == 150 ? null : _book.BotAnchor(self.Id, now)) ?? (_book.InGroup(self.Id) ? _book.Anchor(self.Id, now) : null);
        return anchor is { } place
            && (map.Id != place.Map || Math.Max(Math.Abs(position.X - place.X), Math.Abs(position.Y - place.Y)) > NearCells);
    }

    public GroupJoinRunner(IPlatformServices platform, AgentSession session, GroupBook book, Func<string, PortalGraph> graphFor, Action<string> learned, Func<long> clock)
    {
        _platform = platform;
        _session = session;
        _book = book;
        _graphFor = graphFor;
        _learned = learned;
        _clock = clock;
    }

    /// <summary>
    /// The same-account characters, supplied by the caller - the ones this machine holds.
    /// </summary>
    public Func<IReadOnlySet<long>>? Accounts { get; init; }

    /// <summary>
    /// The client's own travel setting is the caller's to supply, as it is for every other trip
    /// the pass makes.
    /// </summary>
    public Func<TravelOptions>? Travel { get; init; }

    /// <summary>
    /// The cache is created on first use and then shared by every in-map walk.
    /// </summary>
    private GridCache Grids => _gridCache ??= GridCache.For(_platform, _session);

    /// <summary>
    /// The one shared danger view the caller supplies, as for the other runners.
    /// </summary>
    public MapDanger Danger { get; set; } = MapDanger.None;

    /// <summary>
    /// One decision of the walk to the bot's group: in the group's map it walks up to the
    /// leader's spot, and from another one it follows a route one link at a time.
    /// </summary>
    public async Task<BehaviourTick> TickAsync(CancellationToken cancellationToken)
    {
        var state = await _platform.GetAgentStateAsync(_session, cancellationToken).ConfigureAwait(false);
        var self = state.Identity.Value;
        var map = state.Map.Value;
        var position = state.Position.Value;
        if (self is null || map is null || position is null) return Quiet("the character is not readable yet");
        var now = _clock();
        var here = (map.Id, position.X, position.Y);

        // A change of map right after the character's own trip is that trip reaching its goal;
        // a move within the map that the runner did not ask for is the player's doing.
        if (_travel is not null && _lastPlace is { } lastPlace && lastPlace.Map != map.Id) _ownWalkUntilMs = now + OwnWalkMs;
        // Positions are only compared when the previous tick was at most TurnGapMs (2000 ms) ago.
        // After a longer pause, a move is not put down to the player.
        if (now - _lastTurnAtMs <= TurnGapMs && _lastPlace is { } last && last != here)
        {
            // A move within the map counts as the player's once the runner's own walk window has
            // run out, or earlier if it took the character more than two cells further from the
            // walk's goal. Each detection pushes the hold another PlayerHoldMs (30 s) ahead, and
            // the log line is written only when a hold starts.
            if (last.Map == map.Id && (now > _ownWalkUntilMs || Strayed(last, position)))
            {
                if (now >= _playerUntilMs) LoaderLog.Info("group.join.player", new { pid = _session.ProcessId, map = map.Id, x = position.X, y = position.Y });
                _playerUntilMs = now + PlayerHoldMs;
            }
        }
        _lastPlace = here;
        _lastTurnAtMs = now;
        if (now < _playerUntilMs) return Quiet("the player steers the character");

        // The bot's leader comes first, outside the team arena.
        if (map.Id != 150 && _book.BotAnchor(self.Id, now) is { } botAnchor)
        {
            // A leader that is playing is close enough at NearCells. Any other leader has to be
            // stood on exactly.
            var near = botAnchor.Playing ? NearCells : 0;
            return map.Id == botAnchor.Map && Math.Max(Math.Abs(position.X - botAnchor.X), Math.Abs(position.Y - botAnchor.Y)) <= near
                ? Quiet("with the bot's leader")
                : await GoAsync(state, self.Id, botAnchor, near, now, cancellationToken).ConfigureAwait(false);
        }

        var anchor = _book.InGroup(self.Id) ? _book.Anchor(self.Id, now) : null;
        if (anchor is null || anchor.Value.Map == map.Id)
        {
            // With no group spot in another map, the same-account characters stack on one spot.
            if (Accounts is { } accounts && map.Id != 150 && _book.Stack(self.Id, accounts(), map.Id, new Position(position.X, position.Y), 0, now).Leader is { } stack)
            {
                return position.X == stack.X && position.Y == stack.Y
                    ? Quiet("stacked on the others")
                    : await GoAsync(state, self.Id, stack, 0, now, cancellationToken).ConfigureAwait(false);
            }
        }

        if (!_book.InGroup(self.Id)) return Quiet("in no game group");
        if (anchor is not { } go) return Quiet("the others come here");

        // Standing with the anchor marks the map; once the anchor has left it for the group's
        // time-space, the character asks to be let in there before walking after it.
        if (map.Id == go.Map && Math.Max(Math.Abs(position.X - go.X), Math.Abs(position.Y - go.Y)) <= NearCells)
        {
            _withAnchorMap = map.Id;
            _withAnchorAtMs = now;
            // Being back beside the anchor allows a fresh round of stone asks.
            _stoneAsks = 0;
        }
        else if (map.Id == _withAnchorMap
            && go.Map != map.Id
            && now - _withAnchorAtMs <= JoinMs)
        {
            var joined = await JoinInstanceAsync(self.Id, map.Id, position, state, now, cancellationToken).ConfigureAwait(false);
            if (joined is not null) return joined;
        }

        return await GoAsync(state, self.Id, go, 0, now, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Accepts the game's invitation into the group's time-space, or asks a nearby stone to let
    /// the character in.
    /// </summary>
    private async Task<BehaviourTick?> JoinInstanceAsync(long character, int map, Position position, AgentSnapshot state, long now, CancellationToken cancellationToken)
    {
        var context = new ActionContext((int)character, map, state.Epochs.Scene);
        var dialogs = await _platform.ReceiveAsync(_session, "status", cancellationToken).ConfigureAwait(false);
        // The join invitation is only answered after the character has asked a stone at least
        // once. Each dialog sequence is answered only once. The sequence is stored only when the
        // answer was sent, so a failed send is tried again next tick.
        if (_stoneAsks > 0
            && dialogs.Dialog is { Answerable: true, Topic: "wreq" } dialog
            && dialog.Sequence != _answeredJoin)
        {
            var answer = await _platform.ActAsync(_session, AgentActRequest.DialogAnswer(context, true, dialog.Sequence), cancellationToken).ConfigureAwait(false);
            _answeredJoin = answer.Sent ? dialog.Sequence : _answeredJoin;
            LoaderLog.Info("group.join.instance", new { pid = _session.ProcessId, character, map, step = "accept", sent = answer.Sent, reason = answer.Reason });
            return new BehaviourTick("group", "act", "accept to join the group's time-space", answer.Sent, answer.Reason);
        }

        // A stone only answers while the character is close up to it.
        var nearStone = dialogs.Room?.Stones is { } pool && pool.Any(stone => Math.Max(Math.Abs(position.X - stone.X), Math.Abs(position.Y - stone.Y)) <= 6);
        if (nearStone is not true)
        {
            return null;
        }
        // At most MaxStoneAsks sent asks, at least StoneAskMs (3000 ms) apart. An unsent ask is
        // not counted, but it still resets the delay.
        if (_stoneAsks >= MaxStoneAsks || now - _stoneAskAtMs < StoneAskMs)
        {
            return Quiet("waiting for the game to let the character into the group's time-space");
        }
        var ask = await _platform.ActAsync(_session, AgentActRequest.TimeSpaceEnter(context, false), cancellationToken).ConfigureAwait(false);
        _stoneAskAtMs = now;
        _stoneAsks += ask.Sent ? 1 : 0;
        LoaderLog.Info("group.join.instance", new { pid = _session.ProcessId, character, map, step = "ask", ask = _stoneAsks, sent = ask.Sent, reason = ask.Reason });
        return new BehaviourTick("group", "act", "ask the stone to join the group", ask.Sent, ask.Reason);
    }

    private bool Strayed((int Map, int X, int Y) last, Position here)
    {
        Position? goal = _travel?.LastGoal ?? _walkGoal;
        // Chebyshev distance to the goal, taking the trip's last goal over the in-map walk goal.
        // Example: 5 cells from the goal last tick and 8 now is 8 > 5 + 2, so the character
        // strayed; 7 now would not count. Without any goal it never strays.
        return goal is not null && Math.Max(Math.Abs(here.X - goal.X), Math.Abs(here.Y - goal.Y))
            > Math.Max(Math.Abs(last.X - goal.X), Math.Abs(last.Y - goal.Y)) + StrayCells;
    }

    /// <summary>
    /// What the bot's character last asked to be joined in on a game group's work, or
    /// <c>null</c>.
    /// </summary>
    public int? SupportedQuest { get; private set; }

    /// <summary>
    /// One decision of keeping an account's character with the group member furthest behind.
    /// </summary>
    /// <param name="cancellationToken">Cancellation.</param>
    public async Task<BehaviourTick?> SupportAsync(CancellationToken cancellationToken)
    {
        var state = await _platform.GetAgentStateAsync(_session, cancellationToken).ConfigureAwait(false);
        var self = state.Identity.Value;
        if (self is null) return null;
        var now = _clock();

        // Whoever is furthest behind is the member the others have to be with.
        var furthest = _book.MostBehindOf(self.Id, now);
        if (furthest is not { } member)
        {
            SupportedQuest = null;
            Supporting(self.Id, null, 0, 0);
            return null;
        }
        var behind = member.Behind;

        try
        {
            return await SupportTurnAsync(state, self.Id, behind, now, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The finally block logs the support state even if the turn throws or is cancelled.
            Supporting(self.Id, SupportedQuest, member.Other, member.Progress);
        }
    }

    private (int? Quest, long Progress) _supportSaid = (null, 0);

    private void Supporting(int self, int? played, int own, long progress)
    {
        (int? Quest, long Progress) support = played is null ? ((int?)null, 0L) : (played, progress);
        // Only changes are logged. Progress is zeroed while no quest is supported, so a progress
        // change alone does not log again.
        if (support == _supportSaid) return;
        _supportSaid = support;
        LoaderLog.Info("quest.support", new { pid = _session.ProcessId, self, own, played, progress = played.HasValue ? progress : (long?)null });
    }

    private async Task<BehaviourTick?> SupportTurnAsync(AgentSnapshot state, int self, GroupPlace behind, long now, CancellationToken cancellationToken)
    {
        if (state.Map.Value is { } map && state.Position.Value is { } position)
        {
            var distance = Math.Max(Math.Abs(position.X - behind.X), Math.Abs(position.Y - behind.Y));
            if (map.Id == behind.Map)
            {
                // Next to the member on its own map the quest counts as joined; a character that
                // already joined keeps it while it stays within following distance.
                if (distance <= NearCells || (distance <= FollowCells && _withBehindMap == map.Id && SupportedQuest == behind.Quest))
                {
                    SupportedQuest = behind.Quest;
                    _withBehindMap = map.Id;
                    _withBehindAtMs = now;
                    return null;
                }
            }
            else if (map.Id == _withBehindMap && behind.Map != map.Id && now - _withBehindAtMs <= JoinMs)
            {
                SupportedQuest = behind.Quest;
                return null;
            }
        }

        // Anywhere else the character walks back to the member.
        SupportedQuest = null;
        return now < _noWayUntilMs ? Quiet("no way to the member furthest behind for now") : await GoAsync(state, self, behind, NearCells, now, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Walks the character back toward the group's anchor when it is on another map and neither
    /// map is one to stay off.
    /// </summary>
    /// <param name="stay">Whether a map is somewhere the character should not go.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    public async Task<BehaviourTick?> RejoinAsync(Func<int, bool> stay, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stay);
        var state = await _platform.GetAgentStateAsync(_session, cancellationToken).ConfigureAwait(false);
        var now = _clock();
        if (state.Identity.Value is not { } self || state.Map.Value is not { } map || now < _playerUntilMs || now < _noWayUntilMs || !_book.InGroup(self.Id)) return null;
        if (_book.Anchor(self.Id, now) is not { } anchor || anchor.Map == map.Id || stay(map.Id) || stay(anchor.Map)) return null;

        var tick = await GoAsync(state, self.Id, anchor, NearCells, now, cancellationToken).ConfigureAwait(false);
        // When GoAsync has just given up, it set _noWayUntilMs beyond now. Returning null lets the
        // caller move on instead of reporting a wait.
        return now < _noWayUntilMs ? null : tick;
    }

    /// <summary>
    /// One decision of walking to a place: next to it, through the game's portals when it is
    /// another map.
    /// </summary>
    private async Task<BehaviourTick> GoAsync(AgentSnapshot state, long character, GroupPlace place, int near, long now, CancellationToken cancellationToken)
    {
        if (state.Map.Value is not { } map || state.Position.Value is not { } position) return Quiet("the character is not readable yet");
        if (now < _noWayUntilMs) return Quiet("the way to the others was not found");
        var on = map.Id == place.Map && Math.Max(Math.Abs(position.X - place.X), Math.Abs(position.Y - place.Y)) <= near;

        // The same place on calls close together is a walk that does not move; anything else
        // starts the count again.
        var here = (map.Id, position.X, position.Y);
        // The stuck clock restarts on arrival, after a gap of more than TurnGapMs between calls,
        // or when the spot changes. Example: calls every second from one spot reach StuckMs (8000
        // ms) and block every walk for GaveUpMs (60 s).
        if (on || now - _lastGoAtMs > TurnGapMs || _goPlace != here) { _goPlace = here; _goPlaceAtMs = now; }
        _lastGoAtMs = now;
        // While the trip is using an item the character stands still on purpose, so that time is
        // never counted as stuck.
        if (_travel?.UsingItem is true) _goPlaceAtMs = now;
        if (now - _goPlaceAtMs >= StuckMs)
        {
            LoaderLog.Info("group.join.stuck", new { pid = _session.ProcessId, character, map = map.Id, x = position.X, y = position.Y, target = place.Map });
            // Dropping the trip makes the next attempt after the back-off plan a new route.
            _travel = null;
            _noWayUntilMs = now + GaveUpMs;
            return Quiet("the walk to the others does not move");
        }

        if (map.Id != place.Map)
        {
            // One trip supervises itself the rest of the way; a new target starts a new trip.
            if (_travel is null || _travelTarget != place.Map)
            {
                var graph = _graphFor(state.BuildSha256);
                if (graph.Route(map.Id, place.Map, null, Travel?.Invoke().Teleporters ?? true, null) is null)
                {
                    LoaderLog.Info("group.join.noway", new { pid = _session.ProcessId, map = map.Id, target = place.Map });
                    _travel = null;
                    _noWayUntilMs = now + GaveUpMs;
                    return Quiet("no known way to the others");
                }
                _travel = new TravelRunner(_platform, _session, graph, place.Map, _learned)
                {
                    Avoid = Danger.AvoidFor(graph, map.Id, place.Map, state.Identity.Value?.Level ?? 0),
                    Options = Travel,
                };
                _travelTarget = place.Map;
                LoaderLog.Info("group.join.trip", new { pid = _session.ProcessId, character, map = map.Id, target = place.Map });
            }

            var tick = await _travel.TickAsync(cancellationToken).ConfigureAwait(false);
            if (tick.Status == "stop")
            {
                LoaderLog.Info("group.join.gaveup", new { pid = _session.ProcessId, target = place.Map, reason = tick.Reason });
                _travel = null;
                _noWayUntilMs = now + GaveUpMs;
                return Quiet(tick.Reason);
            }
            // A sent trip step opens the own-walk window, so the move that follows is not taken
            // for the player's.
            _ownWalkUntilMs = tick.Sent == true ? now + OwnWalkMs : _ownWalkUntilMs;
            // A "cannot_move" refusal is answered by ending the rest, so the next tick can walk.
            return tick.Refusal == CannotMove ? await StandUp(character, map.Id, state, cancellationToken).ConfigureAwait(false) : tick;
        }
        _travel = null;
        if (Math.Max(Math.Abs(position.X - place.X), Math.Abs(position.Y - place.Y)) <= near) return Quiet("with the others");

        // Within the map the walk follows the map's grid where the goal is passable.
        _grid = await Grids.GetAsync(map.Id, _clock(), cancellationToken).ConfigureAwait(false);
        var goal = new Position(place.X, place.Y);
        // While an earlier walk is still under way toward a step within NearCells of the current
        // goal, no new walk is sent. This keeps a walk from being re-sent every tick as the goal
        // shifts slightly.
        if (_walkGoal is not null && now <= _ownWalkUntilMs && (position.X != _walkGoal.X || position.Y != _walkGoal.Y)
            && Math.Max(Math.Abs(goal.X - _walkGoal.X), Math.Abs(goal.Y - _walkGoal.Y)) <= NearCells) return Quiet("on the way to the others");
        var step = _grid is not null && _grid.Passable(goal.X, goal.Y)
            ? GridPath.NextWaypoint(_grid, position, goal, FollowCells) : null;
        // NoPath is also reported when the goal cell is not passable, because step stays null
        // then.
        if (_grid is not null && step is null) Grids.NoPath();
        // Without a grid or a path, the character walks straight at the goal.
        step ??= goal;
        var result = await _platform.ActAsync(_session, AgentActRequest.Walk(new ActionContext((int)character, map.Id, state.Epochs.Scene), step.X, step.Y), cancellationToken).ConfigureAwait(false);
        if (result.Sent)
        {
            _walkGoal = step;
            // The own-walk window scales with distance. Example: 10 cells gives max(2500, 10 ×
            // 500) = 5000 ms, and 3 cells stays at 2500 ms.
            _ownWalkUntilMs = now + Math.Max(OwnWalkMs, Math.Max(Math.Abs(position.X - step.X), Math.Abs(position.Y - step.Y)) * OwnWalkPerCellMs);
        }
        return result.Reason == CannotMove ? await StandUp(character, map.Id, state, cancellationToken).ConfigureAwait(false)
            : new BehaviourTick("group", "act", "walk to the others", result.Sent, result.Reason);
    }

    private async Task<BehaviourTick> StandUp(long character, int map, AgentSnapshot state, CancellationToken cancellationToken)
    {
        var result = await _platform.ActAsync(_session, AgentActRequest.Rest(new ActionContext((int)character, map, state.Epochs.Scene), false), cancellationToken).ConfigureAwait(false);
        LoaderLog.Info("group.join.stand", new { pid = _session.ProcessId, character, sent = result.Sent, reason = result.Reason });
        return new BehaviourTick("group", "act", "stand up to walk to the others", result.Sent, result.Reason);
    }

    private static BehaviourTick Quiet(string reason) => new("group", "wait", reason);
}
