using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The event mode as the loader runs it: the decisions of the engine, fed with what the
/// game said and where the character is, acted through the session.
/// </summary>
public sealed class EventModeRunner
{
    private IPlatformServices platform;
    private AgentSession session;
    private EventModeOptions options;
    private Func<long> nowMs;

    public EventModeRunner(IPlatformServices platform, AgentSession session, EventModeOptions options, Func<long> nowMs)
    {
        this.platform = platform;
        this.session = session;
        this.options = options;
        this.nowMs = nowMs;
        _memory = new EventMemory();
        var lead = options.Lead;
        _leader = lead is null ? null : new RaidLeader(lead);
    }

    /// <summary>What to do while the event mode waits: the team stands its defence.</summary>
    public BehaviourStep? Defend { get; init; }

    /// <summary>
    /// What the character does once a raid was joined and the engine has nothing to do,
    /// instead of the ordinary fight.
    /// </summary>
    public BehaviourStep? Icebreaker { get; init; }

    /// <summary>
    /// Sends at most one action per tick. The raid leader, then the engine, then the defence or
    /// fight decide, in that order.
    /// </summary>
    public async Task<BehaviourTick> TickAsync(BehaviourStep fight, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(fight);
        BehaviourTick? defence = null;

        // The invitation this loader was already taken to, replayed into its memory once.
        if (!_answeredTaken && options.Answered is { } answered)
        {
            // Leaves memory as ByInvitation leaves it after one answer: the replayed invitation
            // counts one try, is not pressed again for 6 s, and gets the full entry window.
            _answeredTaken = true;
            var at = nowMs();
            _memory.LastInvitation = answered.Sequence;
            _memory.JoinedType = answered.Type;
            _memory.Tries = 1;
            _memory.AskAgainAtMs = at + 6_000;
            _memory.EntryUntilMs = at + options.EntryWindowMs;
        }

        // Logged once at the first tick of a mode watching more than one event: when each
        // of them is up next.
        if (!_scheduleLogged && options.InvitationTypes is not null)
        {
            _scheduleLogged = true;
            // Uses wall-clock time, not the injected nowMs. Types without a schedule entry, or
            // games with no next slot, are dropped from the log.
            var now = EventSchedule.NosTaleTime(DateTimeOffset.UtcNow);
            var upcoming = options.InvitationTypes
                .Select(EventSchedule.Game).OfType<string>().Distinct()
                .Select(game => EventSchedule.Next(game, now) is { } next
                    ? new { Game = game, When = next.Start.ToString("ddd HH:mm", System.Globalization.CultureInfo.InvariantCulture), next.Slot.Channels }
                    : null)
                .OfType<object>().ToArray();
            LoaderLog.Info("event.schedule", new { session.ProcessId, Now = now.ToString("ddd HH:mm", System.Globalization.CultureInfo.InvariantCulture), Upcoming = upcoming });
        }

        var state = await platform.GetAgentStateAsync(session, cancellationToken).ConfigureAwait(false);
        var identity = state.Identity.Value;
        var map = state.Map.Value;
        var position = state.Position.Value;
        // An unreadable character waits before anything is received or acted on, and memory is
        // left unchanged.
        if (identity is null || map is null || position is null)
        {
            return new BehaviourTick("event", "wait", "the character is not readable yet");
        }

        // _mapLogged starts at 0, so the first readable map is logged unless its id is 0.
        if (map.Id != _mapLogged)
        {
            LoaderLog.Info("event.map", new { session.ProcessId, From = _mapLogged, To = map.Id, Joined = _memory.JoinedType, Inside = _memory.InsideMap });
            _mapLogged = map.Id;
        }

        DialogShown? shown = null;
        SceneContent? around = null;
        var inRaid = false;
        IReadOnlyList<int>? raidMembers = null;
        // Invitation mode reads only the status and gate mode only the scene. The engine gets null
        // for the other.
        if (options.Invitation)
        {
            var received = await platform.ReceiveAsync(session, "status", cancellationToken).ConfigureAwait(false);
            shown = received.Dialog;
            inRaid = received.Raid is not null;
            // The members of the raid, only when this character leads it.
            raidMembers = received.Raid is not null && received.Raid.LeaderId == identity.Id
                ? received.Raid.Members
                : null;
            // Each dialog sequence is logged once, not on every tick it stays shown.
            if (shown is not null && shown.Sequence != _dialogLogged)
            {
                _dialogLogged = shown.Sequence;
                LoaderLog.Info("event.dialog", new
                {
                    session.ProcessId, Map = map.Id, shown.Sequence, shown.Kind, shown.Topic,
                    shown.Argument, shown.Answerable, shown.HasDeny, shown.Type, shown.AgeMs, shown.Message
                });
            }
        }
        else
        {
            var scene = await platform.GetAgentSceneAsync(session, cancellationToken).ConfigureAwait(false);
            around = scene.Scene.HasValue ? scene.Scene.Value : null;
        }

        // The raid leader acts first while the character is not inside the event.
        if (_leader is not null && _memory.InsideMap is null)
        {
            // The scene is read again here, even in gate mode, because around is null in
            // invitation mode.
            var around2 = await platform.GetAgentSceneAsync(session, cancellationToken).ConfigureAwait(false);
            var lead = _leader.Turn(raidMembers, shown, around2.Scene.HasValue ? around2.Scene.Value : null, new ActionContext(identity.Id, map.Id, state.Epochs.Scene), nowMs());
            if (lead is not null)
            {
                var result = await platform.ActAsync(session, lead, cancellationToken).ConfigureAwait(false);
                return new BehaviourTick("event", "act", $"leading the raid: {lead.Action}", result.Sent, result.Reason);
            }
        }

        var decision = EventModeEngine.Decide(
            options, identity.Level, map.Id, shown, around,
            new ActionContext(identity.Id, map.Id, state.Epochs.Scene), position, _memory, nowMs(), inRaid);

        // A null decision means the engine has nothing to do. Types 2 and 8 keep the character
        // inside, and type 2 runs Icebreaker when one is set.
        if (decision is null)
        {
            // Inside a joined raid the icebreaker takes over when there is one; in a fight
            // between players the character stays inside, otherwise it fights.
            if (_memory.JoinedType == 2 && Icebreaker is { } breaker)
            {
                return await breaker(cancellationToken).ConfigureAwait(false);
            }
            var watching = _memory.JoinedType is 2 or 8;
            return watching
                ? new BehaviourTick("event", "wait", "a fight between players: staying inside")
                : await fight(cancellationToken).ConfigureAwait(false);
        }

        if (decision.Kind == EngineKind.Stop)
        {
            return new BehaviourTick("event", "stop", decision.Reason);
        }

        if (decision.Kind == EngineKind.Wait)
        {
            // Nothing for the event to do while waiting: defend the team.
            if (Defend is { } step && (defence = await step(cancellationToken).ConfigureAwait(false)) is not null and not { Status: "wait" })
            {
                return defence;
            }

            return new BehaviourTick("event", "wait", decision.Reason);
        }

        var result2 = await platform.ActAsync(session, decision.Request!, cancellationToken).ConfigureAwait(false);
        return new BehaviourTick("event", "act", decision.Reason, result2.Sent, result2.Reason);
    }

    private uint _dialogLogged;
    private int _mapLogged;
    private bool _scheduleLogged;
    private bool _answeredTaken;
    private readonly EventMemory _memory;
    private readonly RaidLeader? _leader;
}
