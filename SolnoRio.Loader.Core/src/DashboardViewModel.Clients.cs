using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using SolnoRio.Loader.Core.GameData;
using SolnoRio.Loader.Core.Licensing;

namespace SolnoRio.Loader.Core;

// The link to the game clients: the periodic tick, finding and attaching the clients, reading each
// one's character onto its card, the agent's work queues, and what the program hands over.
public sealed partial class DashboardViewModel : ObservableObject
{
    /// <summary>How often the running game clients are looked for, in ticks (one a second).</summary>
    private const int DiscoverEveryTicks = TicksPerSecond;

    /// <summary>How often each attached client's character is read onto its card, in ticks.</summary>
    private const int ReadEveryTicks = 3;

    private SynchronizationContext? _ui;
    private TaskScheduler _scheduler = TaskScheduler.Default;
    private Task? _ticking;
    private readonly HashSet<GameClientProcess> _attachQueued = [];

    /// <summary>
    /// What the program hands over once the settings and the licensing are up: the settings'
    /// values, the plan's gate, the seats, where alerts go, and the events' and tasks' files.
    /// </summary>
    public void Use(ISettingValues values, PlanGate gate, ISeatLeases? seats, IAlertSink alerts, EventPack eventPack, BotGroupFile botGroups)
    {
        _settingValues = values;
        _planGate = gate;
        _seatLeases = seats;
        _alertSink = alerts;
        _eventPack = eventPack;
        _botGroupFile = botGroups;
        CheatSettingsChanged();
    }

    /// <summary>The PC's clock the auto-pilot and the Instant Combat's channels take the game's time from.</summary>
    public Func<DateTime> LocalClock
    {
        get => _reminderClock;
        set => _reminderClock = value;
    }

    /// <summary>
    /// Starts the periodic tick on the calling context, once: each tick keeps the list of clients
    /// and their links, and runs the checks (the unload watch, the checkpoint, the auto-pilot, the
    /// Instant Combat channels, the memory, the event calls).
    /// </summary>
    public void Refresh()
    {
        if (_ticking is not null || _shuttingDown)
            return;
        _ui = SynchronizationContext.Current;
        if (_ui is not null)
            _scheduler = TaskScheduler.FromCurrentSynchronizationContext();
        UiText.Changed += LanguageChanged;
        _ticking = TickLoopAsync();
    }

    // The window's language changed: the cards' names, the specialist-card row and the status line read again in it.
    private void LanguageChanged()
    {
        foreach (var client in Clients)
            client.LanguageChanged();
        OnPropertyChanged(nameof(GlobalSpChoices));
        if (_said is { } said)
            Say(said);
    }

    private async Task TickLoopAsync()
    {
        while (!_shuttingDown)
        {
            await Task.Delay(1000 / TicksPerSecond);
            if (_shuttingDown)
                return;
            try
            {
                Tick();
            }
            catch (Exception error)
            {
                LoaderLog.Error("dashboard.tick.failed", error);
            }
        }
    }

    private void Tick()
    {
        if (_refreshRound++ % DiscoverEveryTicks == 0)
            Discover();
        AttachWatchTick();
        CheckpointTick();
        CheckAutopilot();
        CheckInstantCombatChannel();
        if (_refreshRound % TicksPerSecond == 0)
        {
            CheckMemory();
            CheckReminders();
        }
        if (_characterRound++ % ReadEveryTicks == 0 && !_statePollQueued)
        {
            _statePollQueued = true;
            _ = ReadClientsAsync();
        }
    }

    // The events the Tools page lists chime their lead minutes before their time, once between two
    // checks; a list that does not read is said once, until it is changed.
    private void CheckReminders()
    {
        if (_settingValues is not { } values)
            return;
        var now = _reminderClock();
        var previous = _remindersCheckedAt ?? now;
        _remindersCheckedAt = now;
        var text = values.Text("tools.reminders");
        IReadOnlyList<ReminderEntry> entries;
        try
        {
            entries = EventReminders.Parse(text);
            _scheduleRefused = null;
        }
        catch (ArgumentException refused)
        {
            if (_scheduleRefused != text)
                Status = refused.Message;
            _scheduleRefused = text;
            return;
        }
        var lead = values.Number("tools.reminderLead");
        foreach (var chime in EventReminders.Due(entries, lead, previous, now))
        {
            Status = chime;
            LoaderLog.Info("reminders.chime", new { chime });
        }
    }

    // The running clients against the list: a new one is added and attached, a closed one leaves,
    // and one left detached is tried again unless an unload is watched for it.
    private void Discover()
    {
        if (_discovering)
            return;
        _discovering = true;
        _ = DiscoverAsync();
    }

    private async Task DiscoverAsync()
    {
        try
        {
            var found = await Task.Run(_platform.FindClients);
            foreach (var gone in Clients.Where(client => !found.Contains(client.ProcessId)).ToList())
                Remove(gone);
            foreach (var pid in found.Where(pid => Clients.All(client => client.ProcessId != pid)))
            {
                var client = new GameClientProcess(pid) { AgentNote = NoAgentNote, TravelChanged = () => _checkpointDirty = true };
                Clients.Add(client);
                client.PropertyChanged += OnClientChanged;
                client.TickedSkills.CollectionChanged += (_, _) => RememberChoices(client);
                LoaderLog.Info("clients.found", new { pid });
            }
            if (ClientCount != Clients.Count)
            {
                ClientCount = Clients.Count;
                OnPropertyChanged(nameof(GlobalSpChoices));
            }
            _discoveryStatus = string.Empty;
            foreach (var client in Clients.Where(client => client.AgentLink == AgentLink.Detached && !_attachWatches.ContainsKey(client)))
            {
                if (_attachQueued.Add(client))
                    EnqueueAgent(() => AttachAsync(client, true, false));
            }
        }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            if (_discoveryStatus != error.Message)
            {
                _discoveryStatus = error.Message;
                LoaderLog.Error("clients.find.failed", error);
            }
        }
        finally
        {
            _discovering = false;
        }
    }

    // A closed client leaves the list with everything held for it.
    private void Remove(GameClientProcess client)
    {
        client.PropertyChanged -= OnClientChanged;
        Clients.Remove(client);
        _ = StopRunAsync(client);
        if (client.Agent is { } session)
            _platform.Detach(session);
        client.Agent = null;
        client.AgentLink = AgentLink.Detached;
        ForgetEventCalls(client);
        _tweaksApplied.TryRemove(client, out _);
        _observers.Remove(client);
        _attachWatched.Remove(client.ProcessId);
        _attachQueued.Remove(client);
        if (SelectedClient == client)
            SelectedClient = null;
        if (ActivePickerClient == client)
            ActivePickerClient = null;
        LoaderLog.Info("clients.gone", new { pid = client.ProcessId, character = client.CharacterId });
        OnPropertyChanged(nameof(GlobalSpChoices));
    }

    /// <summary>
    /// Attaches to the client's agent and fills its card. An old agent still in the process keeps the
    /// new one out until it has unloaded: the process is then watched, and attached again once it is gone.
    /// </summary>
    private async Task AttachAsync(GameClientProcess client, bool automatic, bool force)
    {
        _attachQueued.Remove(client);
        if (!Clients.Contains(client) || (!force && client.AgentLink != AgentLink.Detached) || _shuttingDown)
            return;
        client.AgentLink = AgentLink.Attaching;
        int pid = client.ProcessId;
        AgentSession session;
        try
        {
            session = await _platform.AttachAsync(pid, CancellationToken.None);
        }
        catch (Exception error) when (error is TimeoutException or IOException or InvalidOperationException
            or NotSupportedException or UnauthorizedAccessException)
        {
            client.AgentLink = AgentLink.Detached;
            if (_platform.AgentUnloadStep(pid) is not null || _platform.AgentImageMapped(pid))
            {
                WatchForUnload(client);
            }
            else
            {
                client.AgentNote = NoAgentNote;
                _attachWatched.Remove(pid);
            }
            LoaderLog.Info("agent.attach.failed", new { pid, automatic, error.Message });
            return;
        }
        if (!Clients.Contains(client) || _shuttingDown)
        {
            _platform.Detach(session);
            return;
        }
        client.Agent = session;
        client.AgentLink = AgentLink.Attached;
        client.AgentNote = null;
        _attachWatched.Remove(pid);
        LoaderLog.Info("agent.attach", new { pid, automatic, force });
        LoadNames(client);
        await ReadClientAsync(client, session);
        if (client.BotMode != client.AppliedBotMode)
            await ApplyBotModeAsync(client);
        ApplyCheats(client);
    }

    // The agent is gone: the card goes back to waiting for one.
    private void Lost(GameClientProcess client, AgentSession session, Exception error)
    {
        if (client.Agent != session)
            return;
        _platform.Detach(session);
        client.Agent = null;
        client.AgentLink = AgentLink.Detached;
        client.AgentNote = NoAgentNote;
        _tweaksApplied.TryRemove(client, out _);
        _ = StopRunAsync(client);
        client.AppliedBotMode = "Manual";
        LoaderLog.Info("agent.lost", new { pid = client.ProcessId, error.Message });
    }

    private async Task ReadClientsAsync()
    {
        try
        {
            await Task.WhenAll(Clients.Where(client => client.Agent is not null).ToList()
                .Select(client => ReadClientAsync(client, client.Agent!)));
        }
        finally
        {
            _statePollQueued = false;
        }
    }

    // Reads the character onto its card and the portals its map shows into the graph, binds a new
    // character (its checkpoint and its remembered choices), then looks at the status for an event call.
    private async Task ReadClientAsync(GameClientProcess client, AgentSession session)
    {
        try
        {
            var state = await _platform.GetAgentStateAsync(session, CancellationToken.None);
            var scene = await _platform.GetAgentSceneAsync(session, CancellationToken.None);
            var character = await _platform.GetAgentCharacterAsync(session, CancellationToken.None);
            if (client.Agent != session)
                return;
            var bound = false;
            if (state.Identity.Value is { } identity)
            {
                bound = client.CharacterId != identity.Id;
                client.CharacterId = identity.Id;
                client.CharacterLevel = identity.Level;
                if (identity.Name is { } name && name != client.CharacterName)
                {
                    client.CharacterName = name;
                    _accountNames = [.. Clients.Select(other => other.CharacterName).OfType<string>()];
                }
            }
            if (state.Map.Value is { } map)
            {
                client.MapId = map.Id;
                if (map.Channel is { } channel)
                    client.LastChannel = channel;
                NpcMaps.Seen(map.Id, scene.Scene.Value?.Npcs ?? []);
                if (TravelGraph() is var graph && graph.Seen(map.Id, scene.Scene.Value?.Portals ?? []))
                    KeepPortalGraph(graph, state.BuildSha256);
            }
            // A character seen alive and now with no HP left has died.
            if (!bound && character.Stats.Value?.Hp.Current == 0 && client.Snapshot?.Stats.Value?.Hp.Current > 0)
                client.Stats.Died();
            client.Snapshot = character;
            if (character.Inventory.Value is { } seen)
                client.Stats.SeeBags(seen, client.CharacterName);
            client.StatRows = StatView.Rows(client.Stats, _names, Environment.TickCount64);
            client.Chips = [.. character.Effects.Value is { } effects ? ActiveEffectChips.From(effects, character.Effects.AgeMs, _names) : [],
                .. character.Inventory.Value is { } held ? WornAmulet.Chips(held, _names) : [],
                .. character.Quests.Value is { } quests ? QuestChips.From(quests, _names) : []];
            var cards = character.Inventory.Value is { } bags ? SpInventory.From(bags) : null;
            var worn = cards?.Worn;
            if (client.WornSpChoice?.Card != worn)
            {
                client.WornSpChoice = worn is null ? null : SpChoiceOf(worn);
                OnPropertyChanged(nameof(GlobalSpChoices));
            }
            if (character.Skills.Value is { } skills && !client.SkillChoices.Select(choice => (choice.VNum, choice.Label)).SequenceEqual(skills.Select(skill => (skill.VNum, SkillLabel(skill.VNum)))))
                client.SkillChoices = [.. skills.Select(skill => new SkillChoice(client, skill.VNum, SkillLabel(skill.VNum)))];
            if (cards is not null && !client.SpChoices.Select(choice => choice.Card).SequenceEqual([.. worn is null ? [] : new[] { worn }, .. cards.Cards]))
                client.SpChoices = [.. client.WornSpChoice is { } on ? [on] : Array.Empty<SpChoice>(), .. cards.Cards.Select(SpChoiceOf)];
            if (bound)
            {
                LoaderLog.Info("clients.bound", new { pid = client.ProcessId, character = client.CharacterId, client.CharacterName });
                RestoreCheckpoint(client);
                RestoreChoices(client);
            }
            await CheckEventCallAsync(client, session);
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or TimeoutException)
        {
            Lost(client, session, error);
        }
        catch (InvalidDataException error)
        {
            LoaderLog.Info("clients.read.refused", new { pid = client.ProcessId, error.Message });
        }
    }

    /// <summary>The names of the characters the clients play, readable from any thread.</summary>
    public IReadOnlyList<string> AccountNames => _accountNames;

    /// <summary>The game's names, from the folder of the first client whose data could be read; empty before.</summary>
    public GameNames Names => _names;

    // The game's names from the client's folder, read once per folder; a folder without them is
    // read again after NamesRetryDelay.
    private void LoadNames(GameClientProcess client)
    {
        if (_platform.GameFolder(client.ProcessId) is not { } folder)
            return;
        Task<GameNames> load;
        lock (_namesLock)
        {
            if (_namesByFolder.TryGetValue(folder, out var known)
                && (!known.IsCompleted || known.Result != GameNames.Empty || DateTime.UtcNow - _namesFailedAt < NamesRetryDelay))
                return;
            _namesByFolder[folder] = load = Task.Run(() => GameNames.Load(folder));
            _nameLoads.Add(load);
        }
        _ = UseNamesAsync(load);
    }

    private async Task UseNamesAsync(Task<GameNames> load)
    {
        var names = await load;
        lock (_namesLock)
            _nameLoads.Remove(load);
        if (names == GameNames.Empty)
        {
            _namesFailedAt = DateTime.UtcNow;
            return;
        }
        if (_names != GameNames.Empty)
            return;
        _names = names;
        Inventories.Names = names;
        OnPropertyChanged(nameof(Names));
        OnPropertyChanged(nameof(MapChoices));
        LoaderLog.Info("names.loaded");
    }

    private SpChoice SpChoiceOf(SpCard card)
        => new(card, _names.Item(card.VNum) ?? UiText.F("card {0}", card.VNum));

    private string SkillLabel(int vnum) => _names.Skill(vnum) ?? vnum.ToString(CultureInfo.InvariantCulture);

    // What the card's own switches and pickers change: a picked map is travelled to, and every
    // pick is remembered for the account; a shared switch goes to every card, and a cheat switch the
    // plan locks says why and goes off. Muted while choices are restored, but for the pickers' maps.
    private void OnClientChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The pickers list the card's map before they are given it, so they show it.
        if (e.PropertyName == nameof(GameClientProcess.SelectedMap))
            OnPropertyChanged(nameof(MapChoices));
        if (sender is not GameClientProcess client || _restoringChoices)
            return;
        switch (e.PropertyName)
        {
            case nameof(GameClientProcess.SelectedMap):
                RememberChoices(client);
                if (client.SelectedMap is { } map && map.Id != client.MapId && map.Id != client.TravelTarget)
                    EnqueueAgent(() => StartTravelAsync(client, map));
                break;
            case nameof(GameClientProcess.CheatEnabled) when client.CheatEnabled && _planGate?.LockedReason("cheats") is { } locked:
                Say(() => UiText.F("{0}: {1} does not start: {2}", client.Display, UiText.T("Cheats"), UiText.T(locked)));
                // Once the switch's own change is over, or it would stay ticked on screen.
                Enqueue(() =>
                {
                    client.CheatEnabled = false;
                    return Task.CompletedTask;
                });
                break;
            case nameof(GameClientProcess.CheatEnabled):
                Share(client, Shared with { Cheat = client.CheatEnabled });
                break;
            case nameof(GameClientProcess.SecurityEnabled):
                Share(client, Shared with { Security = client.SecurityEnabled });
                break;
            case nameof(GameClientProcess.WantedResistance):
                RememberChoices(client);
                break;
        }
    }

    // Picking a map for every card sends each there.
    partial void OnGlobalSelectedMapChanged(MapEntry? value)
    {
        if (value is null)
            return;
        foreach (var client in Clients)
            client.SelectedMap = value;
        CloseGlobalPickers();
    }

    /// <summary>Chains the work onto the agent's queue, so attach, mode, travel and cheats never overlap; a failure is logged.</summary>
    private void EnqueueAgent(Func<Task> work) => _agentWork = Chain(_agentWork, work, "agent.work.failed");

    /// <summary>Chains the work onto the queue of the cards' transitions; a failure is logged.</summary>
    private void Enqueue(Func<Task> work) => _transition = Chain(_transition, work, "transition.failed");

    private Task Chain(Task previous, Func<Task> work, string failed)
        => previous.ContinueWith(async _ =>
        {
            try
            {
                await work();
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                LoaderLog.Error(failed, error);
            }
        }, CancellationToken.None, TaskContinuationOptions.None, _scheduler).Unwrap();

    /// <summary>Sends one message as it is to the agent of the process; nothing without an attached agent.</summary>
    private async Task Dispatch(int processId, string json)
    {
        if (Clients.FirstOrDefault(client => client.ProcessId == processId)?.Agent is not { } session)
            return;
        try
        {
            await _platform.DispatchAsync(session, json, CancellationToken.None);
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or TimeoutException or InvalidDataException)
        {
            LoaderLog.Error("agent.dispatch.failed", error, new { pid = processId });
        }
    }

    /// <summary>
    /// The window closes: the tick stops, the runs end and the agents are let go. Only the first
    /// call does anything.
    /// </summary>
    public void Shutdown()
    {
        if (_shuttingDown)
            return;
        _shuttingDown = true;
        foreach (var (client, run) in _runs.ToList())
        {
            run.Item1.Cancel();
            _runs.Remove(client);
        }
        foreach (var client in Clients)
        {
            if (client.Agent is { } session)
                _platform.Detach(session);
        }
        _shortcuts?.Dispose();
        UiText.Changed -= LanguageChanged;
        LoaderLog.Info("dashboard.shutdown", new { clients = Clients.Count });
    }
}
