/*
 * Runs one rest beat per call for a single character. TickAsync reads the agent state, tries food
 * through SnackAsync first, and otherwise hands health, mana, scene, recent attackers, waiting
 * drops and present pet ids to Rest.Decide, then sends the chosen act. RestMemory is the state
 * kept between beats: sitting, sit start, pauses and whether mates were sat. The private Decide
 * path answers beats where the character cannot be read, and it ends a sit that has outlasted
 * MaxSitMs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolnoRio.Loader.Core;

/// <summary>The rest behaviour for one character: sits it down to recover health
/// and mana, and uses food from its bag while it is low.</summary>
public sealed class RestRunner
{
    /// <summary>
    /// Refusal reason that makes SnackAsync mark an item as refused instead of used.
    /// </summary>
    private const string ItemRefusal = "bad_request";

    private readonly Snacks _snacks;
    private IPlatformServices _platform;
    private AgentSession _session;
    private RestOptions _options;
    private Func<long> _clock;

    private readonly RestMemory _memory;

    public RestRunner(IPlatformServices platform, AgentSession session,
        RestOptions options, Func<long> clock)
    {
        _platform = platform;
        _session = session;
        _options = options;
        _clock = clock;
        // Memory starts empty, so a new runner assumes the character is standing.
        _memory = new RestMemory();
        // Food handling is optional: TickAsync skips SnackAsync when the options carry no Snacks.
        _snacks = _options.Snacks;
    }

    /// <summary>True while this character is meant to be resting.</summary>
    public bool WantsRest => _memory.WantsRest;

    /// <summary>True while this character is sitting for restoration.</summary>
    public bool Sitting => _memory.Sitting;

    /// <summary>True while this character is fighting an attacker.</summary>
    public Func<bool>? Fighting { get; set; }

    /// <summary>True while drops of the character's own wait to be picked up.</summary>
    public Func<SceneContent, Position, int, CancellationToken, Task<bool>>? ItemsWaiting { get; set; }

    /// <summary>
    /// Returns the ids that hit this character within the last 3000 ms, or null when combat status
    /// is off, absent or fails to read with one of the listed exception types.
    /// </summary>
    private async Task<IReadOnlyCollection<long>?> AttackersAsync(long characterId,
        CancellationToken cancellationToken)
    {
        try
        {
            var received = await _platform.ReceiveAsync(_session, "status", cancellationToken)
                .ConfigureAwait(false);
            if (!received.On || received.Combat is not { } combat)
                return null;
            return combat.AttackersOf(characterId)
                .Where(hit => hit.LastAgeMs <= 3000)
                .Select(hit => hit.AttackerId)
                .ToList();
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException
            or InvalidDataException or System.IO.IOException)
        {
            return null;
        }
    }

    /// <summary>Uses food from the bag when the character is low or sitting.</summary>
    private async Task<BehaviourTick?> SnackAsync(Snacks snacks, AgentSnapshot state,
        int character, int map, long now, CancellationToken cancellationToken)
    {
        // No food is used on these two map ids.
        if (map is 2005 or 2009)
            return null;
        if (state.Hp is not { Validity: FieldValidity.Valid, Value: { } hp }
            || hp.Current <= 0
            || state.Mp is not { Validity: FieldValidity.Valid, Value: { } mp })
        {
            return null; // not just after a login, and not dead
        }
        // Percent test without division: with HpBelow 40 and 300 of 1000 health, 30000 < 40000, so
        // health is low; a threshold of 0 disables the check.
        var hpLow = _options.HpBelow > 0 && hp.Current * 100L < (long)_options.HpBelow * hp.Max;
        // mp.Max must be positive as well, so a character with no mana pool is never mana-low.
        var mpLow = _options.MpBelow > 0 && mp.Max > 0 && mp.Current * 100L < (long)_options.MpBelow * mp.Max;
        var fighting = Fighting?.Invoke() ?? false;
        SnackChoice? choice = null;
        // The inventory is read only when food could be wanted: low on either value, or already
        // sitting.
        if (hpLow || mpLow || _memory.Sitting)
        {
            var characterState = await _platform.GetAgentCharacterAsync(_session, cancellationToken)
                .ConfigureAwait(false);
            if (characterState.Inventory is { HasValue: true, Value: { } bag })
                choice = snacks.Choose(hp, mp, hpLow, mpLow, bag, fighting, _memory.Sitting, now);
        }
        if (choice is null)
        {
            // With nothing to eat, the beat falls through to resting unless an earlier item is
            // still working and the character is standing, in which case it waits for that item.
            if (!snacks.Working(now) || _memory.Sitting)
                return null;
            _memory.WantsRest = false; // that drink was the last one, not a sit
            return new BehaviourTick("rest", "wait", "the last item is working",
                null, null);
        }
        var used = await _platform.ActAsync(_session,
            AgentActRequest.Use(new ActionContext(character, map, state.Epochs.Scene),
                choice.Bag, choice.Slot, choice.VNum), cancellationToken).ConfigureAwait(false);
        var (working, cooling) = snacks.Coming(now);
        LoaderLog.Info("food.use", new
        {
            N = _session.ProcessId,
            VNum = choice.VNum,
            Restore = choice.Restore.Kind.ToString(),
            Restored = new { choice.Restore.Hp, choice.Restore.Mp },
            Hp = hp.Current,
            Max = hp.Max,
            Mp = mp.Current,
            MpMax = mp.Max,
            Working = working,
            Cooling = cooling,
            fighting,
            sitting = _memory.Sitting,
            used.Sent,
            used.Reason,
        });
        // Only a sent use updates the snack timers and clears the wish to rest; a bad_request
        // refusal is recorded per item id so Snacks can treat that item separately.
        if (used.Sent)
        {
            snacks.Used(choice, hp, mp, now);
            _memory.WantsRest = false;
        }
        else if (used.Reason == ItemRefusal)
        {
            snacks.Refused(choice.VNum, now);
        }
        // While sitting, the use is reported as a hold so the sit is not broken.
        return new BehaviourTick("rest", "act", "use an item to recover",
            used.Sent, used.Reason) { Hold = _memory.Sitting };
    }

    public async Task<BehaviourTick> TickAsync(CancellationToken cancellationToken)
    {
        var now = _clock();
        var state = await _platform.GetAgentStateAsync(_session, cancellationToken)
            .ConfigureAwait(false);
        // Identity, map and position are all needed to build the action context.
        if (state.Identity is not { Value: { } identity }
            || state.Map is not { Value: { } map }
            || state.Position is not { Value: { } position })
        {
            return Decide("the character is not readable yet");
        }

        if (!_memory.Sitting && !Rest.IsLow(_options, state.Hp, state.Mp))
        {
            _memory.WantsRest = false; // back above the line: nothing to resume
            return Decide("health and mana are not low");
        }

        // A non-null snack tick ends the beat; a null one means no food applies and resting
        // continues.
        if (_snacks is not null
            && await SnackAsync(_snacks, state, identity.Id, map.Id, now, cancellationToken)
                .ConfigureAwait(false) is { } snacked)
            return snacked;

        var sceneState = await _platform.GetAgentSceneAsync(_session, cancellationToken)
            .ConfigureAwait(false);
        if (sceneState.Scene is not { HasValue: true, Value: { } around })
            return Decide("the scene is not readable yet");

        // Attackers are asked for only when a Fighting callback is set and the character is
        // sitting or low.
        var attackers = Fighting is null || !(_memory.Sitting || Rest.IsLow(_options, state.Hp, state.Mp))
            ? null : await AttackersAsync(identity.Id, cancellationToken).ConfigureAwait(false);
        var staying = ItemsWaiting is not null && (_memory.Sitting || Rest.IsLow(_options, state.Hp, state.Mp))
            && await ItemsWaiting(around, position, identity.Id, cancellationToken).ConfigureAwait(false);

        // Pet ids are read only for the first beat of a sit, until mates have been sat with it.
        var mates = _memory.Sitting && !_memory.MatesSat
            ? await PartnersAsync(cancellationToken).ConfigureAwait(false) : null;
        var decision = Rest.Decide(_options, state.Hp, state.Mp, around, position,
            new ActionContext(identity.Id, map.Id, state.Epochs.Scene), _memory,
            now, attackers, Fighting?.Invoke() ?? false, staying, around.Sitting, mates);
        // Non-act decisions send nothing; Hold turns the wait into a pause.
        if (decision.Decision.Kind != EngineKind.Act)
        {
            return new BehaviourTick("rest", decision.Hold ? "pause" : "wait",
                decision.Decision.Reason, null, null);
        }

        var used = await _platform.ActAsync(_session, decision.Decision.Request,
            cancellationToken).ConfigureAwait(false);

        // A sit-with-mates request is recorded once and held, without changing the character's own
        // sitting state.
        if (decision.Decision.Request.Fields.GetValueOrDefault("with") as string == "mates")
        {
            _memory.MatesSat = true;
            LoaderLog.Info("rest.mates", new { N = _session.ProcessId, identity.Id, Map = map.Id, mates, used.Sent, used.Reason });
            return new BehaviourTick("rest", "act", decision.Decision.Reason, used.Sent, used.Reason) { Hold = true };
        }

        var sitting = decision.Decision.Request.Fields.GetValueOrDefault("posture") as string == "sit";
        // A wrong_state answer is treated like a sent request, so memory follows the requested
        // posture.
        var settled = used.Sent || used.Reason == "wrong_state";
        // Only sent sits are counted as unseen.
        if (used.Sent && sitting) _memory.SitsUnseen++;
        if (settled)
        {
            if (sitting)
            {
                if (!_memory.Sitting)
                    _memory.SatAtMs = now; // a reposture keeps the original sit
                // Each settled sit, including a repeat, stamps the probe time.
                _memory.LastProbeAtMs = now;
            }
            else if (decision.PauseAfterMs > 0)
            {
                // A settled stand may carry a pause before the next rest decision.
                _memory.PausedUntilMs = now + decision.PauseAfterMs;
            }

            _memory.Sitting = sitting;
            _memory.MatesSat &= sitting; // standing up: the next sit sends mates again
        }
        else if (used.Reason == "unsupported_build")
        {
            // This refusal pauses resting for 30 seconds.
            _memory.PausedUntilMs = now + 30000;
        }
        else if (sitting && !_memory.Sitting)
        {
            // a refused sit is answered; do not ask the same build again each beat
            _memory.PausedUntilMs = now + 5000;
        }

        // Settled acts are held so the next behaviour does not cut in on the new posture.
        return new BehaviourTick("rest", "act", decision.Decision.Reason, used.Sent, used.Reason)
        {
            Hold = settled,
        };
    }
    /// <summary>The ids of the pet and partner that are out with the character, or
    /// null when the character's pets are not readable.</summary>
    private async Task<IReadOnlyList<int>?> PartnersAsync(CancellationToken token)
    {
        var pet = (await _platform.GetAgentCharacterAsync(_session, token).ConfigureAwait(false)).Pet;
        // Zero ids are dropped: with pet 12 out and no partner the list is [12]; it is empty when
        // neither is out and null only when pets cannot be read.
        return pet is not { HasValue: true, Value: { } pets } ? null
            : new[] { pets.Present ? pets.Id : 0, pets.Partner is { Present: true } p ? p.Id : 0 }
                .Where(id => id > 0).ToList();
    }

    /// <summary>
    /// Answers a beat that cannot go on; it always clears WantsRest.
    /// </summary>
    private BehaviourTick Decide(string reason)
    {
        _memory.WantsRest = false;
        if (_memory.Sitting)
        {
            // Sitting past MaxSitMs without readable state gives up the sit and pauses for
            // Rest.GiveUpPauseMs.
            if (_clock() - _memory.SatAtMs > _options.MaxSitMs)
            {
                _memory.Sitting = false;
                _memory.PausedUntilMs = _clock() + Rest.GiveUpPauseMs;
                return new BehaviourTick("rest", "wait",
                    "the rest took too long and the character cannot be read", null, null);
            }

            // A readable failure while sitting pauses rather than waits, keeping the sit.
            return new BehaviourTick("rest", "pause", reason, null, null);
        }

        return new BehaviourTick("rest", "wait", reason, null, null);
    }
}
