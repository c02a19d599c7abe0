using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using SolnoRio.Loader.Core.GameData;
using SolnoRio.Loader.Core.Scripting;

namespace SolnoRio.Loader.Core;

public sealed partial class DashboardViewModel : ObservableObject
{
    // Whether Instant Combat is joined and the client's mode would answer a call to it.
    private bool JoinsInstantCombat(GameClientProcess client)
    {
        // Read once so the null check and the use see the same settings.
        var values = _settingValues;
        return values is not null
            && BotModeSettings.JoinedTypes(values).Contains(1)
            && (EventCall.Answers(client.AppliedBotMode) || client.AppliedBotMode == "Events");
    }

    // A call is logged once for each dialog sequence it shows up in.
    private bool CalledToInstantCombat(GameClientProcess client, ReceiveSnapshot seen)
    {
        if (!JoinsInstantCombat(client) || !EventCall.InstantCombatCalls(seen, client.MapId))
            return false;
        // With no dialog the sequence is 0.
        var sequence = seen.Dialog?.Sequence ?? 0;
        if (!_cardYieldLogged.TryGetValue(client, out var noticed) || noticed != sequence)
        {
            _cardYieldLogged[client] = sequence;
            LoaderLog.Info("sp.connect.yield", new
            {
                client.ProcessId, client.MapId, Sequence = sequence,
                What = "the Instant Combat calls",
            });
        }
        // True on every sighting; only the log entry is limited to one per sequence.
        return true;
    }

    private bool CalledToEvent(GameClientProcess client) => _beforeEvent.ContainsKey(client);

    // Reads one account's status and looks in it for a call to an event the account has joined.
    private async Task CheckEventCallAsync(GameClientProcess client, AgentSession session)
    {
        var values = _settingValues;
        if (values is null || !EventCall.Answers(client.AppliedBotMode) ||
            BotModeSettings.JoinedTypes(values) is not { Count: > 0 })
        {
            return;
        }

        ReceiveSnapshot seen;
        try
        {
            seen = await _platform.ReceiveAsync(session, "status", CancellationToken.None);
        }
        catch (Exception exception) when (exception is NotSupportedException or InvalidOperationException
            or InvalidDataException or IOException)
        {
            return;
        }
        NoticeEventCall(client, session, seen);
    }

    // A call seen away from the dashboard's context is handed over to it before it is acted on.
    private void NoticeEventCall(GameClientProcess client, AgentSession session, ReceiveSnapshot seen,
        SynchronizationContext? ui)
    {
        if (seen.Dialog is not null && _settingValues is { } values
            && BotModeSettings.JoinedTypes(values) is { Count: > 0 } joined
            && EventCall.Invited(seen, joined) is not null)
        {
            // Run inline when already on the dashboard's context or when none is given; otherwise
            // post, since the handler changes dashboard state.
            if (ui is null || ui == SynchronizationContext.Current) NoticeEventCall(client, session, seen);
            else ui.Post(_ => NoticeEventCall(client, session, seen), null);
        }
    }

    private void NoticeEventCall(GameClientProcess client, AgentSession session, ReceiveSnapshot seen)
    {
        if (_settingValues is not { } values || !EventCall.Answers(client.AppliedBotMode))
            return;
        var joined = BotModeSettings.JoinedTypes(values);
        // A session that has changed since the snapshot was read means the dialog belongs to
        // another agent, and the call is ignored.
        if (joined.Count == 0 || EventCall.Invited(seen, joined, client.MapId) is not { } type
            || seen.Dialog is not { } dialog || client.Agent != session
            || !EventCall.Answers(client.AppliedBotMode)
            || (_eventCallsAnswered.TryGetValue(client, out var answered) && answered == dialog.Sequence))
        {
            return;
        }

        // The sequence is recorded before the answer is queued, so a second sighting of the same
        // dialog while the answer waits in the queue is dropped.
        _eventCallsAnswered[client] = dialog.Sequence;
        // An abandoned errand's mode and travel take precedence over the current ones, and
        // autopilot over both, so the resume goes back to what the account was really doing.
        _beforeEvent[client] = AbandonErrand(client) is { } abandoned
            ? (InAutopilot(client) ? "Auto-pilot" : abandoned.BotMode, abandoned.TravelTarget)
            : (InAutopilot(client) ? "Auto-pilot" : client.AppliedBotMode, client.TravelTarget);
        LoaderLog.Info("events.call", new
        {
            client.ProcessId,
            Type = type,
            Steered = client.AppliedBotMode,
            Travel = client.TravelTarget,
            dialog.Sequence,
            dialog.AgeMs,
        });
        // The mode is switched before the queued answer runs, and the answer checks for "Events",
        // so a mode change in the meantime cancels the answer.
        client.BotMode = "Events";
        // An answer to an earlier call is cleared so it cannot be taken as the answer to this one.
        _eventCallAnswers.Remove(client);
        var sequence = dialog.Sequence;
        // The observation is taken here and released in the queued work's finally, so it is held
        // until the answer and the mode are applied, even if either throws.
        AcquireObservation(client, ObservationEventCall);
        EnqueueAgent(async () =>
        {
            try
            {
                await AnswerEventCallAsync(client, session, sequence, type);
                await ApplyBotModeAsync(client);
            }
            finally { ReleaseObservation(client, ObservationEventCall); }
        });
    }

    // Registers the account for the event it was called to; an answer that went out is remembered with the call's sequence.
    private async Task AnswerEventCallAsync(GameClientProcess client, AgentSession session, uint sequence, int type)
    {
        // Nothing is sent if the client has a new session or has left "Events" since the call was
        // queued.
        if (client.Agent != session || client.BotMode != "Events") return;
        try
        {
            var agent = await _platform.GetAgentStateAsync(session, CancellationToken.None);
            if (agent.Identity.Value is not { } character || agent.Map.Value is not { } map)
            {
                LoaderLog.Info("events.call.answer", new
                {
                    client.ProcessId, Type = type, Sequence = sequence, Sent = false,
                    Reason = "the character is not readable",
                });
                return;
            }
            var outcome = await _platform.ActAsync(session, AgentActRequest.EventRegister(
                new ActionContext(character.Id, map.Id, agent.Epochs.Scene), sequence), CancellationToken.None);
            LoaderLog.Info("events.call.answer", new
            {
                client.ProcessId, Type = type, Sequence = sequence, outcome.Sent, outcome.Reason,
            });
            // Only an answer that went out is remembered; a failed or unsent one leaves nothing to
            // take.
            if (outcome.Sent)
                _eventCallAnswers[client] = (sequence, type);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException
            or InvalidDataException or NotSupportedException or TimeoutException)
        {
            LoaderLog.Error("events.call.answer.failed", exception, new { client.ProcessId, Type = type, Sequence = sequence });
        }
    }

    // The answer is taken once: it is removed as it is read.
    private (uint Sequence, int Type)? TakeEventCallAnswer(GameClientProcess client)
        => _eventCallAnswers.Remove(client, out var answer) ? answer : null;

    // The mode a client goes back to when its mode is lost: what an event call displaced, and autopilot over everything.
    private string ModeAfterLoss(GameClientProcess client, string mode)
    {
        // The record is removed only when the lost mode is "Events"; for any other mode it stays.
        // Example: "Events" with "Farming" stored gives "Farming", unless autopilot is on.
        var kept = mode == "Events" && _beforeEvent.Remove(client, out var before) ? before.BotMode : mode;
        return InAutopilot(client) ? "Auto-pilot" : kept;
    }

    // The event no longer wants the account: its record of the call goes.
    private void ForgetEventCall(GameClientProcess client)
    {
        // The answered sequence is kept, so the same dialog is not answered again after the call
        // is forgotten.
        _beforeEvent.Remove(client);
        _eventCallAnswers.Remove(client);
    }

    // Everything kept about a client's event calls is dropped with the client.
    private void ForgetEventCalls(GameClientProcess gone)
    {
        _beforeEvent.Remove(gone);
        _eventCallsAnswered.Remove(gone);
        _eventCallAnswers.Remove(gone);
        _cardYieldLogged.Remove(gone);
        ForgetAutopilot(gone);
    }

    // Back to what the call displaced, when the reason the event ended allows it: the mode the account was in, or the travel a manual
    // account was on.
    private void ResumeAfterEvent(GameClientProcess client, string reason)
    {
        // The record is removed whether or not the reason allows a resume, so a later end of the
        // event cannot resume twice.
        if (!_beforeEvent.Remove(client, out var before))
            return;
        var resume = EventCall.ResumesAfter(reason);
        LoaderLog.Info("events.call.resume", new
        {
            client.ProcessId, Mode = before.BotMode, Target = before.TravelTarget, Reason = reason, Resume = resume,
        });
        if (!resume)
            return;
        if (before.BotMode != "Manual")
        {
            client.BotMode = before.BotMode;
            EnqueueAgent(() => ApplyBotModeAsync(client));
            return;
        }
        // A manual account with no travel target (0) is left where it is. The invariant-culture
        // name is used when the map has no known name.
        if (before.TravelTarget != 0)
            EnqueueAgent(() => StartTravelAsync(client, new MapEntry(before.TravelTarget, _names.Map(before.TravelTarget)
                ?? string.Create(CultureInfo.InvariantCulture, $"map {before.TravelTarget}"))));
    }

    // The global specialist-card row: how many accounts wear a card that can be put on everywhere.
    public IReadOnlyList<GlobalSpChoice> GlobalSpChoices
    {
        get
        {
            var wearing = Clients.Count(client => client.WornSpChoice is not null);
            return [new GlobalSpChoice(UiText.F("Put on the specialist card each account wears ({0} of {1})", wearing, Clients.Count),
                wearing)];
        }
    }

    // Closes every global picker.
    private void CloseGlobalPickers()
    {
        IsGlobalMapPickerOpen = false;
        IsGlobalModePickerOpen = false;
        IsGlobalSpPickerOpen = false;
    }

    // Toggles the global specialist-card dropdown, shutting the others.
    public void ToggleGlobalSpPicker()
    {
        // Read before closing, since closing the global pickers clears this flag.
        var opening = !IsGlobalSpPickerOpen;
        CloseCardPickers();
        CloseGlobalPickers();
        IsGlobalSpPickerOpen = opening;
    }

    public void PutOnWornSpOnAll()
    {
        var scripts = new List<(GameClientProcess Client, Func<AgentSession, Task<ScriptResult>> Run)>();
        foreach (var client in Clients)
        {
            if (client.WornSpChoice is not { } worn)
                continue;
            // The wanted card is stored and remembered before the scripts start, so it stays even
            // if a script does not finish.
            client.WantedSp = worn.Card.VNum;
            RememberChoices(client);
            scripts.Add((client, SpScript(client, worn.Card.VNum)));
        }
        IsGlobalSpPickerOpen = false;
        LoaderLog.Info("clients.sp", new { Done = scripts.Count, Total = Clients.Count });
        // With no account wearing a card, only the status is set and no script starts.
        if (scripts.Count == 0)
        {
            Status = UiText.T("All accounts: no account wears a specialist card (or the bags are not read yet).");
            return;
        }
        LaunchScripts(UiText.F("All accounts: putting on the worn card of {0} of {1}",
            scripts.Count, Clients.Count), scripts);
    }

    // The attached account on another reachable map that holds the most gold, at least the missing amount plus 50000, and is free to trade.
    internal async Task<(GameClientProcess Giver, TradeSide Side, int Map)?> FarGiverAsync(GameClientProcess client,
        long missing, PortalGraph graph, MapDanger danger, int level, int from, SynchronizationContext? ui,
        CancellationToken cancellationToken)
    {
        // The candidates are read on the dashboard's context, and the fields used later are copied
        // into tuples there, so the status reads below work on a snapshot.
        var others = await OnDashboardAsync(ui, () => Clients
            .Where(other => other != client && other.AgentLink == AgentLink.Attached && other.MapId != from &&
                !_errands.ContainsKey(other) && !CalledToEvent(other))
            .Select(other => (other, other.Agent, other.CharacterId, other.CharacterName, other.MapId))
            .Where(other => other.Agent is not null && other.CharacterId is not null &&
                !string.IsNullOrEmpty(other.CharacterName) && !(_joinRunners.TryGetValue(other.Agent, out var join) && join.SteeredByThePlayer))
            .Select(other => (Client: other.Item1, Side: new TradeSide(other.Item2!, (int)other.Item3!.Value, other.Item4!),
                Map: other.Item5))
            .ToList()).ConfigureAwait(false);
        (GameClientProcess Giver, TradeSide Side, int Map, long Gold)? best = null;
        foreach (var (other, side, map) in others)
        {
            if (danger.TooStrongFor(map, level) ||
                graph.Route(from, map, danger.AvoidFor(graph, from, map, level), true) is null)
                continue;
            try
            {
                var state = await _platform.ReceiveAsync(side.Session, "status", cancellationToken).ConfigureAwait(false);
                // Example: with 20000 missing, a giver needs at least 70000 gold. The strict
                // comparison keeps the first candidate found on a tie.
                if (state is { On: true, Gold: { Gold: var characterGold } } && characterGold >= missing + GoldTopUp.Reserve &&
                    state.Exchange is not { Open: true } && state.Raid is null && !RoomEngine.InRoom(state.Room) &&
                    (best is null || characterGold > best.Value.Gold))
                {
                    best = (other, side, map, characterGold);
                }
            }
            catch (Exception failure) when (failure is IOException or InvalidDataException
                or InvalidOperationException or TimeoutException or NotSupportedException)
            {
                // An unreadable candidate is skipped; cancellation is not caught and ends the
                // search.
                LoaderLog.Info("gold.topup.unread", new { Me = client.ProcessId, With = other.ProcessId, failure.Message });
            }
        }
        LoaderLog.Info("gold.topup.far", new
        {
            Me = client.ProcessId, Missing = missing, From = from, Candidates = others.Count,
            Giver = best?.Giver.ProcessId, Map = best?.Map, Gold = best?.Gold,
        });
        return best is null ? null : (best.Value.Giver, best.Value.Side, best.Value.Map);
    }

    // Where the giver stands when it is on the given map; null when it is elsewhere or cannot be read.
    private async Task<Position?> GiverPositionAsync(AgentSession giver, int map, CancellationToken cancellationToken)
    {
        try
        {
            var snapshot = await _platform.GetAgentStateAsync(giver, cancellationToken).ConfigureAwait(false);
            // Null when the giver is on another map, so callers need not compare maps themselves.
            return snapshot.Map.Value?.Id == map ? snapshot.Position.Value : null;
        }
        catch (Exception failure) when (failure is IOException or InvalidDataException or InvalidOperationException
            or TimeoutException or NotSupportedException)
        {
            return null;
        }
    }

    // Ids of the players the account can see right now; empty when the scene is not read.
    private async Task<HashSet<int>> PlayersInSightAsync(AgentSession session, CancellationToken cancellationToken)
    {
        var snapshot = await _platform.GetAgentSceneAsync(session, cancellationToken).ConfigureAwait(false);
        if (snapshot.Scene.HasValue && snapshot.Scene.Value is { } here)
        {
            var players = new HashSet<int>();
            foreach (var player in here.Players.Select(player => player.Id)) players.Add(player);
            return players;
        }
        return [];
    }

    // The callback reads Clients and Status, which the ViewModel owns on its own dispatcher.
    private static Task<T> OnDashboardAsync<T>(SynchronizationContext? ui, Func<T> read)
    {
        // Already on the dashboard's context, or with none given: read inline.
        if (ui is null || ui == SynchronizationContext.Current)
            return Task.FromResult(read());
        // Continuations run asynchronously so the awaiting code does not run inside the posted
        // callback on the dashboard's context.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        ui.Post(_ =>
        {
            // A failure in the read is carried into the task instead of being thrown on the
            // dashboard's context.
            try { done.SetResult(read()); }
            catch (Exception failure) { done.SetException(failure); }
        }, null);
        return done.Task;
    }

    // Moves free accounts between Instant Combat channels as the rotation asks: at most three moves at a time, and one at a time for each account.
    public void CheckInstantCombatChannel()
    {
        // Finished moves are pruned first so their slots count towards the limit of three again.
        foreach (var pid in _channelMoves.Where(move => move.Value.IsCompleted).Select(move => move.Key).ToArray())
            _channelMoves.Remove(pid);
        if (_settingValues is not { } settings || !settings.Toggle("events.combatChannels"))
            return;
        var now = AutopilotNow();
        var channel = InstantCombatChannel.Next(now);
        // The stop holds only while the rotation points at the same channel.
        if (_channelMovesStoppedFor is { } stopped && stopped == channel)
            return; // a failed move is not retried until the rotation has moved on
        _channelMovesStoppedFor = null;
        // An origin is forgotten once its account is gone or back on it.
        foreach (var pid in _channelOrigins.Keys.ToArray())
        {
            var from = Clients.FirstOrDefault(client => client.ProcessId == pid);
            if (from is null || from.LastChannel == _channelOrigins[pid])
                _channelOrigins.Remove(pid);
        }
        // Accounts with a move in flight are left out, and the limit is what is free: with two
        // moves running, at most one new one starts.
        foreach (var move in InstantCombatChannel.Moves(
            Clients.Where(client => client.AgentLink == AgentLink.Attached && !_channelMoves.ContainsKey(client.ProcessId)).Select(client => new InstantCombatChannel.Account(
                client.ProcessId, client.LastChannel, ChannelFree(client), client.CharacterLevel,
                _channelOrigins.TryGetValue(client.ProcessId, out var back) ? back : null)).ToArray(),
            now, InstantCombatChannel.AtOnce - _channelMoves.Count))
        {
            var client = Clients.FirstOrDefault(client => client.ProcessId == move.Pid);
            // A client that is gone or whose channel is unknown is not moved.
            if (client?.LastChannel is not { } from)
                continue;
            LoaderLog.Info("combat.channel", new
            {
                move.Pid, From = from, move.To, move.Back, Channel = channel,
            });
            // The task is stored unawaited; it is pruned on a later check once completed.
            _channelMoves[move.Pid] = MoveForTheCombatAsync(client, from, move.To, move.Back);
        }
    }

    // Free to move: attached with a character, on no errand and not resuming one, settled in the mode it was asked for, and in a mode
    // that leaves for errands.
    private bool ChannelFree(GameClientProcess client)
        => client.Agent is not null && client.CharacterId is not null &&
            !_errands.ContainsKey(client) && !_resuming.Contains(client) &&
            client.BotMode == client.AppliedBotMode &&
            LeavesForErrands(client.AppliedBotMode, client.MapId, CalledToEvent(client));

    // Sends the account to the channel under its own gate, unless it is in a time-space or a raid. An origin is remembered for a move out
    // and forgotten for a move back; a move that fails stops the moves until the rotation goes on.
    private async Task MoveForTheCombatAsync(GameClientProcess client, int from, int to, bool back)
    {
        ScriptResult? result = null;
        var skipped = false;
        try
        {
            // The gate keeps the hop from overlapping other actions on this client; it is released
            // in finally even if reading or hopping throws.
            await client.ActionGate.WaitAsync();
            try
            {
                if (client.Agent is { } session)
                {
                    var state = await _platform.ReceiveAsync(session, "status", CancellationToken.None);
                    skipped = state.Raid is not null || RoomEngine.InRoom(state.Room);
                    if (!skipped)
                        result = await ChannelHop.RunAsync(_platform, session, to, ScriptDelay, CancellationToken.None);
                }
                else
                    skipped = true;
            }
            finally { client.ActionGate.Release(); }
        }
        catch (Exception failure) when (failure is InvalidOperationException or IOException or InvalidDataException
            or NotSupportedException or TimeoutException)
        {
            LoaderLog.Error("combat.channel.failed", failure, new { client.ProcessId });
        }
        // A skipped move neither stops the rotation nor touches the origin; the account is offered
        // again on the next check.
        if (skipped)
        {
            LoaderLog.Info("combat.channel.skipped", new
            {
                client.ProcessId, From = from, To = to, Back = back,
                What = client.Agent is null ? "no agent" : "in a time-space or a raid",
            });
            return;
        }
        if (result is { Completed: true })
        {
            // The channel read last is the one left: the origin check would take the account for back home.
            client.LastChannel = to;
            if (back) _channelOrigins.Remove(client.ProcessId);
            else _channelOrigins.TryAdd(client.ProcessId, from);
            LoaderLog.Info("combat.channel.done", new { client.ProcessId, From = from, To = to, Back = back });
            return;
        }
        // The stop is set both on a failed hop and on an exception (no result), for the channel
        // the rotation is heading to when the move finished.
        _channelMovesStoppedFor = InstantCombatChannel.Next(AutopilotNow());
        LoaderLog.Info("combat.channel.stopped", new
        {
            client.ProcessId, From = from, To = to, Back = back, At = result?.StoppedAt, Reason = result?.Reason,
        });
        var message = UiText.F("{0}: the move to channel {1} did not go through ({2}); no other account moves to it.",
            client.Display, to, result?.Reason ?? "error");
        Status = message;
        _alertSink?.Send(message);
    }

    public bool HasMemoryWarning => MemoryWarning.Length > 0;

    public void UseMemoryProbe(Func<int?> probe)
    {
        ArgumentNullException.ThrowIfNull(probe);
        // The new probe is checked at once so the warning reflects it without waiting for the next
        // check.
        _memoryAlarm = new MemoryAlarm(probe);
        CheckMemory();
    }

    private void CheckMemory()
    {
        if (_memoryAlarm is not { } alarm)
            return;
        var changed = alarm.Check();
        // The warning shows while the alarm is raised with a reading, and is cleared when the alarm changes otherwise.
        if (alarm.Raised && alarm.Percent is { } percent)
            MemoryWarning = UiText.F(
                "Windows is almost out of memory ({0}% of the RAM and page file in use): the bot may freeze. Close a few game clients, or let Windows manage the page file size.",
                percent);
        else if (changed)
            MemoryWarning = string.Empty;
        // Logging and alerts happen only on a change, so a lasting high reading alerts once.
        if (!changed)
            return;
        LoaderLog.Info(alarm.Raised ? "memory.commit.high" : "memory.commit.ok", new
        {
            alarm.Percent, Threshold = alarm.Raised ? MemoryAlarm.RaisePercent : MemoryAlarm.ClearPercent,
        });
        if (alarm.Raised)
            _alertSink?.Send(
                $"Windows is almost out of memory ({alarm.Percent}% of the RAM and page file in use): the bot may freeze. Close a few game clients, or let Windows manage the page file size.");
    }
}
