using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using SolnoRio.Loader.Core.Scripting;
using SolnoRio.Loader.Platform;

namespace SolnoRio.Loader.Core;

// The bot modes and the trips: each card runs one loop at a time, the runner of its mode or a trip,
// a turn every TurnMs; what ends on its own goes back to what the account did before.
public sealed partial class DashboardViewModel : ObservableObject
{
    /// <summary>Every mode a card can be set to, the auto-pilot first after Manual.</summary>
    public IReadOnlyList<string> Modes => BotModes.All;

    /// <summary>What the card's mode picker calls: the mode is remembered for the account and applied.</summary>
    public void SetBotMode(GameClientProcess client, string mode)
    {
        ArgumentNullException.ThrowIfNull(client);
        if (mode == "Auto-pilot")
        {
            if (!_autopilot.ContainsKey(client))
            {
                _autopilot[client] = new AutopilotState();
                client.Autopiloted = true;
                LoaderLog.Info("autopilot.on", new { pid = client.ProcessId });
            }
        }
        else
        {
            ForgetAutopilot(client);
        }
        client.BotMode = mode;
        // A mode the plan locks is refused once applied: it is not remembered.
        if (_planGate?.LockedReasonForMode(mode) is null)
            RememberMode(client, mode);
        CloseCardPickers();
        EnqueueAgent(() => ApplyBotModeAsync(client));
    }

    /// <summary>The global mode picker: every card to the mode.</summary>
    public void SetAllBotModes(string mode)
    {
        foreach (var client in Clients.ToList())
            SetBotMode(client, mode);
        CloseGlobalPickers();
    }

    /// <summary>
    /// Makes the running mode follow the one asked for: the previous run stops and the new mode's
    /// runner starts. A mode the plan locks, or one whose settings do not hold, says why and does not start.
    /// </summary>
    private async Task ApplyBotModeAsync(GameClientProcess client)
    {
        if (!Clients.Contains(client) || _shuttingDown)
            return;
        var mode = client.BotMode == "Auto-pilot" ? AutopilotActivity(client) : client.BotMode;
        if (mode != "Manual" && _planGate?.LockedReasonForMode(mode) is { } locked)
        {
            Refuse(client, mode, locked);
            return;
        }
        if (mode == client.AppliedBotMode && (mode == "Manual" || _runs.ContainsKey(client)))
        {
            ApplyCheats(client);
            return;
        }
        if (client.Agent is not { } session)
            return;
        Func<CancellationToken, Task<BehaviourTick>>? turn;
        try
        {
            turn = mode == "Manual" ? null : ModeTurn(client, session, mode);
        }
        catch (ArgumentException error)
        {
            Refuse(client, mode, error.Message);
            return;
        }
        if (mode != "Manual" && turn is null)
        {
            Refuse(client, mode, "this mode has no runner in this build");
            return;
        }
        await StopRunAsync(client);
        var before = client.AppliedBotMode;
        client.AppliedBotMode = mode;
        LoaderLog.Info("mode.applied", new { pid = client.ProcessId, mode, before, autopilot = InAutopilot(client) });
        if (turn is not null)
        {
            if (client.TravelTarget != 0)
                client.TravelTarget = 0;
            StartRun(client, session, mode, turn, reason => ModeEnded(client, mode, reason));
            Say(() => UiText.F("{0}: {1} runs.", client.Display, UiText.T(mode)));
        }
        ApplyCheats(client);
    }

    // The mode does not start: the card goes back to what runs.
    private void Refuse(GameClientProcess client, string mode, string why)
    {
        Say(() => UiText.F("{0}: {1} does not start: {2}", client.Display, UiText.T(mode), UiText.T(why)));
        LoaderLog.Info("mode.refused", new { pid = client.ProcessId, mode, why });
        client.BotMode = client.AppliedBotMode;
    }

    // The turn of a mode's runner.
    private Func<CancellationToken, Task<BehaviourTick>>? ModeTurn(GameClientProcess client, AgentSession session, string mode)
    {
        var values = _settingValues;
        Func<long> clock = () => Environment.TickCount64;
        BehaviourStep fight = values is null ? _ => Task.FromResult(new BehaviourTick("fight", "wait", "no settings"))
            : CombatTurn(client, session, values, clock);
        switch (mode)
        {
            case "Combat" when values is not null:
                return cancellationToken => fight(cancellationToken);
            case "Quest":
                // The keeper restarts a stopped run and gives up on one that sends nothing for long; each
                // run fights with the cast number of the first ticked skill the character has.
                var graph = TravelGraph();
                return new QuestPersistence(() => new QuestRunner(_platform, session, _names, clock)
                {
                    CastId = client.TickedSkills.Join(client.Snapshot?.Skills.Value ?? [], vnum => vnum, skill => skill.VNum, (_, skill) => (int?)skill.CastId).FirstOrDefault(),
                    Graph = graph, Learned = build => KeepPortalGraph(graph, build),
                }, clock, processId: session.ProcessId).TickAsync;
            case "Minigame" when values is not null:
                var minigame = new MinigameRunner(_platform, session, new MinigameOptions(values.Choice("minigame.game"),
                    values.Number("minigame.level"), values.Number("minigame.rounds"), values.Number("minigame.playSeconds"),
                    values.Number("minigame.stopScore")).Checked(), clock, ScriptDelay);
                return minigame.TickAsync;
            case "Events" when values is not null:
                var events = new EventModeRunner(_platform, session, new EventModeOptions(1, true, 0, 0, false,
                    InvitationTypes: BotModeSettings.JoinedTypes(values)) { Answered = TakeEventCallAnswer(client) }, clock);
                // A call's event is over once the character is back on the map it was called on.
                var calledOn = CalledToEvent(client) ? client.MapId : 0;
                var left = false;
                return async cancellationToken =>
                {
                    var tick = await events.TickAsync(fight, cancellationToken);
                    left |= calledOn != 0 && client.MapId != calledOn;
                    return left && client.MapId == calledOn ? new BehaviourTick("event", "stop", "the event is over") : tick;
                };
            case "LoD" when values is not null:
                var lod = new EventModeRunner(_platform, session, new EventModeOptions(EventModeOptions.LandOfDeathLevel, false,
                    values.Number("lod.gateNpc"), EventModeOptions.LandOfDeathRunType, false, EventModeOptions.LandOfDeathMap).Checked(), clock);
                return cancellationToken => lod.TickAsync(fight, cancellationToken);
            default:
                return null;
        }
    }

    // The fight's behaviours the combat page and the automatic actions switch on (the rest, the pet's
    // support, the group), as a headless run builds them; a turn gives the tick that ended it.
    private BehaviourStep CombatTurn(GameClientProcess client, AgentSession session, ISettingValues values, Func<long> clock)
    {
        List<string> args = ["--agent-run", client.ProcessId.ToString(CultureInfo.InvariantCulture), "--confirm-send"];
        if (values.Toggle("combat.restWhenLow"))
            args.AddRange(["--rest", string.Create(CultureInfo.InvariantCulture,
                $"{Math.Clamp(values.Number("combat.restHp"), 0, 99)},{Math.Clamp(values.Number("combat.restMp"), 0, 99)}")]);
        if (values.Toggle("combat.petSupport"))
            args.Add("--pet-support");
        if (values.Toggle("automatic.group"))
            args.Add("--group");
        if (values.Toggle("automatic.resistance"))
            args.Add("--resistance");
        var graph = TravelGraph();
        var loop = BehaviourFactory.Create(_platform, session, RunCommand.Parse(args), clock, null,
            new QuestInputs(_names, _groups, graph, build => KeepPortalGraph(graph, build)));
        return async cancellationToken => await loop.TickAsync(cancellationToken) is { Count: > 0 } ticks
            ? ticks[^1] : new BehaviourTick("combat", "wait", "nothing to do");
    }

    // A mode's run that stopped by itself: back to what the event call displaced, or the auto-pilot's next pick.
    private void ModeEnded(GameClientProcess client, string mode, string reason)
    {
        LoaderLog.Info("mode.ended", new { pid = client.ProcessId, mode, reason });
        Say(() => UiText.F("{0}: {1} stopped: {2}", client.Display, UiText.T(mode), reason));
        client.AppliedBotMode = "Manual";
        client.BotMode = "Manual";
        if (mode == "Events" && CalledToEvent(client))
            ResumeAfterEvent(client, reason);
        else
            ResumeAutopilot(client, mode, false, reason, false);
    }

    // Runs one loop for the client: a turn, then TurnMs, until it says stop or is stopped. Each turn
    // counts into the turn statistics. What ended on its own is told once the card shows where the
    // character stands.
    private void StartRun(GameClientProcess client, AgentSession session, string what, Func<CancellationToken, Task<BehaviourTick>> turn, Action<string> ended)
    {
        var stop = new CancellationTokenSource();
        _lastModes[client] = what;
        var loop = LoopAsync();
        _runs[client] = (stop, loop);
        _lastLoops.AddOrUpdate(client, loop);

        async Task LoopAsync()
        {
            await Task.Yield();
            string reason;
            try
            {
                while (true)
                {
                    // A turn is not cut short: a read given up half way ends the agent's link.
                    long started = Stopwatch.GetTimestamp();
                    var tick = await turn(CancellationToken.None);
                    TurnStats.Add(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
                    if (stop.IsCancellationRequested)
                        return;
                    if (tick.Status == "stop")
                    {
                        reason = tick.Reason;
                        break;
                    }
                    await RunDelay(TimeSpan.FromMilliseconds(TurnMs), stop.Token);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error) when (error is IOException or InvalidOperationException or InvalidDataException
                or NotSupportedException or TimeoutException or ArgumentException)
            {
                if (stop.IsCancellationRequested)
                    return;
                reason = "failed: " + error.Message;
            }
            if (_runs.TryGetValue(client, out var current) && current.Item1 == stop)
            {
                _runs.Remove(client);
                _lastModes.Remove(client);
                stop.Dispose();
                await ReadClientAsync(client, session);
                ended(reason);
            }
        }
    }

    // Stops the client's loop and waits for it to let go; a stopped trip leaves no target.
    private async Task StopRunAsync(GameClientProcess client)
    {
        if (!_runs.Remove(client, out var run))
            return;
        if (_lastModes.Remove(client, out var what) && what == "travel")
            client.TravelTarget = 0;
        await run.Item1.CancelAsync();
        try
        {
            await run.Item2;
        }
        catch (OperationCanceledException)
        {
        }
        run.Item1.Dispose();
    }

    /// <summary>Sends the character to the map through the portal graph: the card is Manual while it travels.</summary>
    private async Task StartTravelAsync(GameClientProcess client, MapEntry map)
    {
        if (!Clients.Contains(client) || client.Agent is not { } session || _shuttingDown)
            return;
        await StopRunAsync(client);
        if (client.AppliedBotMode != "Manual" || client.BotMode != "Manual")
        {
            client.AppliedBotMode = "Manual";
            client.BotMode = "Manual";
        }
        var graph = TravelGraph();
        var danger = TravelDanger();
        var trip = new TravelRunner(_platform, session, graph, map.Id, build => KeepPortalGraph(graph, build))
        {
            Avoid = danger.AvoidFor(graph, client.MapId, map.Id, client.CharacterLevel ?? 1),
        };
        client.TravelTarget = map.Id;
        LoaderLog.Info("travel.start", new { pid = client.ProcessId, from = client.MapId, to = map.Id });
        Say(() => UiText.F("{0}: travelling to {1}.", client.Display, map.Name));
        StartRun(client, session, "travel", trip.TickAsync, reason => TripEnded(client, map, reason));
    }

    private void TripEnded(GameClientProcess client, MapEntry map, string reason)
    {
        client.TravelTarget = 0;
        LoaderLog.Info("travel.end", new { pid = client.ProcessId, to = map.Id, map = client.MapId, reason });
        Say(() => UiText.F("{0}: the trip to {1} ended: {2}", client.Display, map.Name, reason));
        ResumeAutopilot(client, "Manual", true, reason, false);
    }

    /// <summary>Switches an auto-piloted card to what the auto-pilot picks now; the card is looked at again once done.</summary>
    private async Task SwitchAutopilotAsync(GameClientProcess client, string mode)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        LoaderLog.Info("autopilot.switch", new { pid = client.ProcessId, from = client.AppliedBotMode, to = mode });
        EnqueueAgent(async () =>
        {
            try
            {
                if (InAutopilot(client) && Clients.Contains(client))
                {
                    client.BotMode = "Auto-pilot";
                    await ApplyBotModeAsync(client);
                }
            }
            finally
            {
                done.TrySetResult();
            }
        });
        try
        {
            await done.Task;
        }
        finally
        {
            _autopilotSwitching.Remove(client);
        }
    }

    /// <summary>The portal graph, read from <see cref="PortalGraphPath"/> on first use.</summary>
    private PortalGraph TravelGraph()
    {
        lock (_portalGraphLoad)
            return _portalGraph ??= Core.PortalGraph.Load(PortalGraphPath);
    }

    // A portal learned on a trip is kept in the graph's file; a new game build is noted.
    private void KeepPortalGraph(PortalGraph graph, string build)
    {
        lock (_portalGraphLoad)
        {
            _portalGraphBuild = build;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(PortalGraphPath))!);
                graph.Save(PortalGraphPath);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                LoaderLog.Error("travel.graph.unsaved", error);
            }
        }
    }

    private MapDanger TravelDanger()
    {
        var names = _names;
        if (_mapDanger is not { } known || known.Names != names)
            _mapDanger = known = (names, Core.MapDanger.Shipped(names.Monster));
        return known.Danger;
    }

    /// <summary>Closes the pickers of every card.</summary>
    private void CloseCardPickers() => ActivePickerClient = null;

    /// <summary>Cancels the client's errand, and gives the mode and the trip it took the account from.</summary>
    private (string BotMode, int TravelTarget)? AbandonErrand(GameClientProcess client)
    {
        if (!_errands.Remove(client, out var errand))
            return null;
        _ = StopRunAsync(client);
        LoaderLog.Info("errand.abandoned", new { pid = client.ProcessId, errand.Key, errand.Mode });
        return (errand.Mode, errand.Mode == "Manual" ? errand.Map : 0);
    }

    /// <summary>Notes that something watches this observation on the client, so it is kept running.</summary>
    private void AcquireObservation(GameClientProcess client, string observation)
    {
        if (!_observers.TryGetValue(client, out var observers))
            _observers[client] = observers = [];
        observers.Add(observation);
    }

    private void ReleaseObservation(GameClientProcess client, string observation)
    {
        if (_observers.TryGetValue(client, out var observers) && observers.Remove(observation) && observers.Count == 0)
            _observers.Remove(client);
    }

    /// <summary>Whether an account in this mode and on this map may be taken away for an errand or a channel move: not while called to an event, in a mode that answers no call, or on an event's map.</summary>
    private static bool LeavesForErrands(string mode, int map, bool calledToEvent)
        => !calledToEvent && EventCall.Answers(mode) && map is not (150 or 2004 or 2005 or 2009);

    /// <summary>
    /// Sends the agent what differs between the tweaks wanted and those it holds: the ones to set
    /// (with their values) and the ones to clear. What it took is kept as held.
    /// </summary>
    private async Task ApplyCheatsAsync(GameClientProcess client, bool force)
    {
        if (client.Agent is not { } session)
            return;
        var wanted = WantedTweaks(client);
        var held = _tweaksApplied.TryGetValue(client, out var applied) ? applied : [];
        var set = wanted.Where(tweak => force || !held.TryGetValue(tweak.Key, out var value) || value != tweak.Value)
            .ToDictionary(tweak => tweak.Key, tweak => tweak.Value);
        var clear = held.Keys.Where(key => !wanted.ContainsKey(key)).ToList();
        if (set.Count == 0 && clear.Count == 0)
            return;
        try
        {
            await _platform.DispatchAsync(session, JsonSerializer.Serialize(new
            {
                schemaVersion = AgentClient.SchemaVersion,
                type = "tweaks",
                set,
                clear,
            }, AgentClient.Json), CancellationToken.None);
            _tweaksApplied[client] = wanted;
            _barKept[client] = wanted.ContainsKey("shortBar");
            _chainsHits[client] = wanted.ContainsKey("attackSpeed");
            LoaderLog.Info("cheats.applied", new { pid = client.ProcessId, set = set.Keys, clear });
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or TimeoutException
            or InvalidDataException or NotSupportedException)
        {
            LoaderLog.Error("cheats.failed", error, new { pid = client.ProcessId });
        }
    }

    /// <summary>
    /// Writes the account's choices from its card: the map, resistance, card, skills with their
    /// cooldowns and conditions, the gear sheet, the mode and the auto-pilot, with the shared switches.
    /// Nothing while choices are restored or not remembered this session; a refused write is said once.
    /// </summary>
    private void RememberChoices(GameClientProcess client)
    {
        if (_restoringChoices || _choicesRefused is not null || _choiceStore is not { } store || Account(client) is not { } account)
            return;
        var choice = new AccountChoice
        {
            Map = client.SelectedMap?.Id ?? 0,
            Resistance = client.WantedResistance,
            Sp = client.WantedSp,
            Skills = [.. client.TickedSkills],
            Cooldowns = client.PickedCooldowns(),
            Conditions = client.PickedConditions(),
            Gear = client.CharacterId is { } character ? GearReadings.Of(client.ProcessId, character).Sheet() : null,
            Autopilot = InAutopilot(client),
            Mode = _pickedModes.GetValueOrDefault(client.ProcessId),
        };
        try
        {
            lock (_choicesLock)
            {
                _choices.Accounts[account] = choice;
                store.Save(_choices);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _choicesRefused = error.Message;
            Say(() => UiText.F("Choices are not remembered this session: {0}", error.Message));
            LoaderLog.Error("choices.write.failed", error);
        }
    }

    /// <summary>Sends a chat command to the agent, a switch such as "/eco", and follows it on the card.</summary>
    private async Task SendToggle(GameClientProcess client, string command)
    {
        if (client.Agent is not { } session)
            return;
        try
        {
            await _platform.DispatchAsync(session, JsonSerializer.Serialize(new
            {
                schemaVersion = AgentClient.SchemaVersion,
                type = "command",
                text = command,
            }, AgentClient.Json), CancellationToken.None);
            if (command == "/eco")
                client.PerformanceEnabled = !client.PerformanceEnabled;
            LoaderLog.Info("agent.command", new { pid = client.ProcessId, command });
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or TimeoutException
            or InvalidDataException or NotSupportedException)
        {
            LoaderLog.Error("agent.command.failed", error, new { pid = client.ProcessId, command });
        }
    }

    /// <summary>The card's eco switch: the agent is told, and every card and the shared choice follow.</summary>
    public void ToggleEco(GameClientProcess client)
        => Enqueue(async () =>
        {
            await SendToggle(client, "/eco");
            Share(client, Shared with { Eco = client.PerformanceEnabled });
        });

    /// <summary>
    /// A shared switch set on a card: kept for every account, carried to every card (muted, as a
    /// restore is) with the cheats applied and the eco mode told, and remembered.
    /// </summary>
    private void Share(GameClientProcess client, SharedSwitches shared)
    {
        lock (_choicesLock)
            _choices.Shared = shared;
        _restoringChoices = true;
        try
        {
            foreach (var other in Clients)
                (other.SecurityEnabled, other.CheatEnabled) = (shared.Security, shared.Cheat);
        }
        finally
        {
            _restoringChoices = false;
        }
        foreach (var other in Clients.Where(other => other.PerformanceEnabled != shared.Eco))
            Enqueue(() => other.PerformanceEnabled != Shared.Eco ? SendToggle(other, "/eco") : Task.CompletedTask);
        CheatSettingsChanged();
        RememberChoices(client);
    }

    /// <summary>The script that puts the card on and switches it on, as <see cref="SpWorkflow.Plan"/> plans it from the bags.</summary>
    private Func<AgentSession, Task<ScriptResult>> SpScript(GameClientProcess client, int vnum) => async session =>
    {
        var state = await _platform.GetAgentStateAsync(session, CancellationToken.None);
        var character = await _platform.GetAgentCharacterAsync(session, CancellationToken.None);
        if (state.Identity.Value is not { } identity || state.Map.Value is not { } map || character.Inventory.Value is not { } bags)
            return new ScriptResult(false) { Reason = "the character is not readable" };
        // The agent says nothing of the character's own transformation: the card is taken as not switched on.
        var plan = SpWorkflow.Plan(bags, vnum, false, null, _names);
        if (plan.Problem is { } problem)
            return new ScriptResult(false) { Reason = problem };
        var run = await PlanRunner.RunAsync(_platform, session, new ActionContext(identity.Id, map.Id, state.Epochs.Scene),
            plan, ScriptDelay, CancellationToken.None);
        LoaderLog.Info("sp.script", new { pid = client.ProcessId, vnum, sent = run.Sent.Count, run.Reason });
        return new ScriptResult(run.Completed) { StoppedAt = run.Stopped?.Text, Reason = run.Reason };
    };

    /// <summary>The card's specialist picker: the card is wanted, remembered, and put on.</summary>
    public void PutOnSp(GameClientProcess client, SpChoice choice)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(choice);
        client.WantedSp = choice.Card.VNum;
        RememberChoices(client);
        CloseCardPickers();
        LaunchScripts(UiText.F("{0}: putting on {1}", client.Display, choice.Label), [(client, SpScript(client, choice.Card.VNum))]);
    }

    /// <summary>Runs each script on its client, the clients side by side and one script at a time on each; the status says how it went.</summary>
    private void LaunchScripts(string label, IReadOnlyList<(GameClientProcess Client, Func<AgentSession, Task<ScriptResult>> Run)> scripts)
    {
        Status = label;
        _scriptWork = Chain(_scriptWork, async () =>
        {
            var results = await Task.WhenAll(scripts.Select(async script =>
            {
                if (script.Client.Agent is not { } session)
                    return (ScriptResult?)null;
                await script.Client.ActionGate.WaitAsync();
                try
                {
                    return await script.Run(session);
                }
                catch (Exception error) when (error is IOException or InvalidOperationException or TimeoutException
                    or InvalidDataException or NotSupportedException or ArgumentException)
                {
                    LoaderLog.Error("scripts.failed", error, new { pid = script.Client.ProcessId, label });
                    return null;
                }
                finally
                {
                    script.Client.ActionGate.Release();
                }
            }));
            var done = results.Count(result => result is { Completed: true });
            LoaderLog.Info("scripts.done", new { label, done, total = results.Length });
            Say(() => UiText.F("{0}: {1} of {2} done.", label, done, results.Length));
        }, "scripts.failed");
    }

    /// <summary>An act of the inventories screen, sent to the client's agent.</summary>
    private async Task<AgentActResult> SendInventoryActAsync(GameClientProcess client, AgentActRequest request)
    {
        if (client.Agent is not { } session)
            return new AgentActResult(false, "not_attached");
        var result = await _platform.ActAsync(session, request, CancellationToken.None);
        LoaderLog.Info("inventory.act", new { pid = client.ProcessId, request.Action, result.Sent, result.Reason });
        if (client.Agent == session)
            client.Snapshot = await _platform.GetAgentCharacterAsync(session, CancellationToken.None);
        return result;
    }

    /// <summary>
    /// The maps the pickers offer: the map each card travels to, so its picker shows it, then those of
    /// the game data whose name holds <see cref="GlobalMapSearch"/>.
    /// </summary>
    public IReadOnlyList<MapEntry> MapChoices
        => [.. Clients.Select(client => client.SelectedMap).OfType<MapEntry>()
            .Union(_names.SearchMapNames(GlobalMapSearch, 200).Select(map => new MapEntry(map.Number, map.Name)))];

    partial void OnGlobalMapSearchChanged(string value) => OnPropertyChanged(nameof(MapChoices));

    /// <summary>The status line as it reads in the window's language, read again when that changes; null once another line is shown.</summary>
    private Func<string>? _said;

    /// <summary>Shows the status line and keeps it for <see cref="LanguageChanged"/>.</summary>
    private void Say(Func<string> text)
    {
        Status = text();
        _said = text;
    }

    partial void OnStatusChanged(string value) => _said = null;
}
