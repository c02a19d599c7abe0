using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SolnoRio.Loader.Core;

public sealed partial class DashboardViewModel : ObservableObject
{
    [ObservableProperty]
    string _status = string.Empty;

    /// <summary>
    /// Runs every refresh tick while the dashboard is alive. Between checkpoints it costs a
    /// flag read and out; at a checkpoint it snapshots the bound clients.
    /// </summary>
    void CheckpointTick()
    {
        var store = _checkpointStore;
        // Only one save runs at a time. A tick that lands while the last write is still going does
        // nothing, so two writes never race to the file. Without a store, nothing is checkpointed.
        if (store == null || !_checkpointWrite.IsCompleted)
        {
            return;
        }

        // A change of travel marks the checkpoint dirty, so the next tick saves it.
        foreach (var client in Clients)
        {
            // The handler is attached only where none is set yet, so repeated ticks do not replace
            // it.
            client.TravelChanged ??= () => _checkpointDirty = true;
        }

        var t = Environment.TickCount64;
        var due = t - _checkpointWrittenMs >= CheckpointRefreshMs;
        // A save that failed leaves the disk behind what is held, and nothing else would
        // mark us again when the snapshot stays the same.
        var unsaved = _checkpointUnsaved;
        if (!_checkpointDirty && !due && !unsaved)
        {
            return;
        }
        // Cleared before the snapshot is built, so a travel change during this pass marks the next
        // one again.
        _checkpointDirty = false;

        var now = _checkpointClock();
        // Iterates a copy because entries are removed during the loop. Once a loaded entry ages
        // out it is dropped, and that character is no longer skipped below.
        foreach (var pair in _checkpointLoaded.ToArray())
        {
            var (character, info) = pair;
            if (now - info.SavedAt > RuntimeCheckpointStore.MaxAge)
            {
                _checkpointLoaded.Remove(character);
            }
        }

        // Starts from held entries still within MaxAge. Characters with no client at the moment
        // keep their entry until it ages out.
        var entries = new Dictionary<long, CheckpointEntry>();
        foreach (var pair in _checkpointHeld)
        {
            var (character, info) = pair;
            if (now - info.SavedAt <= RuntimeCheckpointStore.MaxAge)
            {
                entries[character] = info;
            }
        }

        foreach (var client in Clients)
        {
            // Clients with no character ID are skipped. So are those whose loaded checkpoint has
            // not been restored yet.
            if (client.CharacterId is not { } character || _checkpointLoaded.ContainsKey(character))
            {
                continue;
            }
            // Awaiting a resumed trip: the empty travel target is what is being waited for,
            // and it must not overwrite what the file already says.
            if (_checkpointResuming.TryGetValue(character, out var pending))
            {
                // Waits until the resumed trip shows up as a travel target or the deadline passes,
                // whichever comes first. After that the character is snapshotted like any other.
                if (client.TravelTarget == 0 && t < pending.Deadline)
                {
                    continue;
                }
                _checkpointResuming.Remove(character);
            }
            var entry = EntryOf(client, now, t);
            if (entry.IsEmpty)
            {
                // A character that held a checkpoint and now holds nothing DELETES it.
                entries.Remove(character);
                continue;
            }
            // The held instance is kept when nothing moved and the window is not due, so its
            // SavedAt stays put. Once due, the fresh entry carries a new SavedAt, and that is what
            // keeps a live character from ageing past MaxAge.
            entries[character] = _checkpointHeld.TryGetValue(character, out var held) && held.SameAs(entry) && !due
                ? held
                : entry;
        }

        var changed = entries.Count != _checkpointHeld.Count ||
            entries.Any(pair => !_checkpointHeld.TryGetValue(pair.Key, out var old) ||
                !ReferenceEquals(old, pair.Value) && !old.SameAs(pair.Value));
        if (!changed && !unsaved)
        {
            // Nothing has moved. Only on the refresh window, and only when there IS something
            // to save, is an unchanged snapshot written again; otherwise the window restarts.
            if (!due || entries.Count <= 0)
            {
                // When due but nothing is held, the window restarts instead of being rechecked on
                // every tick.
                _checkpointWrittenMs = due ? t : _checkpointWrittenMs;
                return;
            }
        }

        // Held is replaced before the save is known to succeed. A failed save sets the unsaved
        // flag, which forces another write on the next tick even when nothing else changes.
        _checkpointHeld = entries;
        _checkpointWrittenMs = t;
        var copy = new Dictionary<long, CheckpointEntry>(entries);
        _checkpointWrite = Task.Run(() =>
        {
            try
            {
                store.Save(copy);
                _checkpointFailed = null;
                _checkpointUnsaved = false;
            }
            catch (Exception error)
            {
                // The record held is not the record on disk: the next tick must save again.
                _checkpointUnsaved = true;
                // A failure that repeats with the same message is logged once. A successful save
                // resets this.
                if (_checkpointFailed != error.Message)
                {
                    _checkpointFailed = error.Message;
                    LoaderLog.Info("checkpoint.write.failed", new { error.Message });
                }
            }
        });
    }

    // The snapshot of one client: where it is travelling, its running errand, and the errands
    // that failed recently enough to still be waiting before they are tried again.
    CheckpointEntry EntryOf(GameClientProcess client, DateTimeOffset now, long nowMs)
    {
        var errand = _errands.TryGetValue(client, out var got)
            ? new CheckpointErrand(got.Mode, got.Key, got.Map) : null;

        var failed = new Dictionary<string, DateTimeOffset>();
        try
        {
            // Failures still waiting go along, so a restarted game does not retry them at once.
            foreach (var pair in _errandFailedAt.ToArray())
            {
                var (owner, key) = pair.Key;
                var at = pair.Value;
                if (ReferenceEquals(owner, client) && nowMs - at < ArrowErrandAgainMs)
                {
                    // Tick milliseconds become wall-clock time so the value survives a restart.
                    // For example, a failure 20,000 ms ago at 12:00:30 is saved as 12:00:10.
                    failed[key] = now - TimeSpan.FromMilliseconds(nowMs - at);
                }
            }
        }
        catch (Exception error) when (error is InvalidOperationException || error is ArgumentException)
        {
            // The dictionary changed while it was being read: try again on the next tick.
            _checkpointDirty = true;
        }
        // Null rather than an empty dictionary when nothing is waiting.
        return new CheckpointEntry(now, client.TravelTarget, errand, failed.Count > 0 ? failed : null);
    }

    /// <summary>
    /// Puts a recovered client back where the file says it was, once per character.
    /// </summary>
    void RestoreCheckpoint(GameClientProcess client)
    {
        // Removing the entry makes the restore happen once per character. It also lets the tick
        // start snapshotting that character.
        if (client.CharacterId is not { } character || !_checkpointLoaded.Remove(character, out var info))
        {
            return;
        }
        // The checkpoint is read once per character ID, when the client first binds. An entry
        // saved too long ago must not rewrite a session that only just resumed somewhere.
        if (_checkpointClock() - info.SavedAt > RuntimeCheckpointStore.MaxAge)
        {
            LoaderLog.Info("checkpoint.stale", new { client.ProcessId, AgeSeconds = (long)(_checkpointClock() - info.SavedAt).TotalSeconds });
            return;
        }

        var now = _checkpointClock();
        var t = Environment.TickCount64;
        // Failed errands keep their waiting time across the restart.
        foreach (var pair in info.ErrandFailed ?? new Dictionary<string, DateTimeOffset>())
        {
            // Turns the saved wall-clock time back into tick milliseconds. For example, a failure
            // 20,000 ms before now becomes t - 20,000, so only the rest of the wait remains.
            // TryAdd keeps any failure already recorded in this session.
            _errandFailedAt.TryAdd((client, pair.Key), t - (long)(now - pair.Value).TotalMilliseconds);
        }
        var errand = info.Errand;
        // With no errand, the saved travel target is used. A Manual errand gives its own travel,
        // and any other errand mode gives no trip.
        var trip = errand is null
            ? info.Trip
            : errand.Mode == "Manual" ? errand.Map : 0;
        // A mode other than Manual picked for this process wins over the restored trip.
        var choseMode = _pickedModes.TryGetValue(client.ProcessId, out var chose) && chose != "Manual";
        var goAway = trip > 0 && !choseMode &&
            client.BotMode == "Manual" && client.TravelTarget == 0;
        LoaderLog.Info("checkpoint.restore", new
        {
            client.ProcessId,
            AgeSeconds = (long)(now - info.SavedAt).TotalSeconds,
            info.Trip,
            Errand = info.Errand?.Key,
            Failed = info.ErrandFailed?.Keys,
            Travel = goAway ? trip : 0,
        });
        if (goAway)
        {
            // Set BEFORE the map is queued, or the very first trip refresh can lose the race.
            _checkpointResuming[character] = (info, t + CheckpointResumeMs);
            var map = new MapEntry(trip, _names.Map(trip) ?? string.Create(CultureInfo.InvariantCulture, $"map {trip}"));
            // Checked again when the agent runs, since the client may have moved or changed mode
            // by then.
            EnqueueAgent(() => client.TravelTarget == 0 && client.BotMode == "Manual"
                ? StartTravelAsync(client, map)
                : Task.CompletedTask);
        }
    }

    /// <summary>
    /// Why choices are not remembered this session, or null while they are.
    /// </summary>
    public string? ChoicesRefused => _choicesRefused;

    public void UseChoiceStore(AccountChoiceStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _choiceStore = store;
        try
        {
            // Only unreadable data is caught. Any other exception leaves the store set and
            // propagates.
            _choices = store.Load();
            _choicesRefused = null;
        }
        catch (InvalidDataException error)
        {
            // Reported as not remembering rather than as empty. An empty read while the file
            // holds something would let the next change write over it.
            _choices = new AccountChoiceSet();
            _choicesRefused = error.Message;
            Status = UiText.F("Choices are not remembered this session: {0}", error.Message);
            LoaderLog.Error("choices.refused", error);
        }
        // Clients already listed get their choices now, not on their next bind.
        foreach (var client in Clients)
        {
            RestoreChoices(client);
        }
    }

    /// <summary>
    /// Blank names give no account. Surrounding spaces are ignored.
    /// </summary>
    static string? Account(GameClientProcess client)
        => string.IsNullOrWhiteSpace(client.CharacterName) ? null : client.CharacterName.Trim();

    void RestoreChoices(GameClientProcess client)
    {
        // With no store or no name, nothing is recorded, so a later call that has a name is still
        // treated as the first.
        if (_choiceStore is null || Account(client) is not { } account)
        {
            return;
        }
        // Runs once per process and account. The comparison is ordinal, so a name differing only
        // in case counts as another account.
        var first = !_restored.TryGetValue(client.ProcessId, out var restored);
        if (!first && string.Equals(restored, account, StringComparison.Ordinal))
        {
            return;
        }
        _restored[client.ProcessId] = account;
        AccountChoice? choice;
        lock (_choicesLock)
        {
            choice = _choices.Find(account);
        }
        if (client.CharacterId is { } character)
        {
            GearReadings.Of(client.ProcessId, character).UseSheet(choice?.Gear, sheet =>
                _ = Dispatch(client.ProcessId, JsonSerializer.Serialize(GearResend.Request(sheet), AgentClient.Json)));
        }
        _restoringChoices = true;
        if (!first)
        {
            // The process this client held no longer belongs to the same account: the mode,
            // the map and the skill picks are keyed by pid, so the next character there
            // would otherwise take over the previous one's choices.
            _pickedModes.Remove(client.ProcessId);
            client.SelectedMap = null;
            client.WantedSp = 0;
            client.WantedResistance = 0;
            client.RestoreSkills(Array.Empty<int>());
            client.RestoreSkillCooldowns(new Dictionary<int, int>());
            client.RestoreSkillConditions(new Dictionary<int, SkillCondition>());
        }
        // Decided BEFORE the writes below, which fire handlers that are muted while restoring.
        var stamp = client.SelectedMap is not null || client.WantedSp is not 0 || client.WantedResistance is not 0;
        try
        {
            if (choice is { } c)
            {
                // Remembered values fill only empty fields. Anything the client already holds
                // wins.
                if (c.Map > 0 && client.SelectedMap is null)
                {
                    client.SelectedMap = new MapEntry(c.Map, _names.Map(c.Map) ?? string.Create(CultureInfo.InvariantCulture, $"map {c.Map}"));
                }
                // The deliberate resistance only; Sp is not written back.
                if (c.Resistance is not 0 && client.WantedResistance is 0)
                {
                    client.WantedResistance = c.Resistance;
                }
                if (c.Skills is { Count: > 0 } skills && client.TickedSkills.Count is 0)
                {
                    client.RestoreSkills(skills);
                }
                if (c.Cooldowns is { Count: > 0 } cooldowns && client.PickedCooldowns() is null)
                {
                    client.RestoreSkillCooldowns(cooldowns);
                }
                if (c.Conditions is { Count: > 0 } conditions && client.PickedConditions() is null)
                {
                    client.RestoreSkillConditions(conditions);
                }
            }
            // One shared truth: the same restore writes every client.
            var shared = Shared;
            client.SecurityEnabled = shared.Security;
            client.CheatEnabled = shared.Cheat;
        }
        finally
        {
            _restoringChoices = false;
        }
        // Restored onto the client but never sent: nothing would ever say so again unless
        // the user toggles it.
        if (Shared.Eco != client.PerformanceEnabled)
        {
            Enqueue(() => SendToggle(client, "/eco"));
        }
        // Only when the client already held values of its own; a restore alone writes nothing back.
        if (stamp)
        {
            RememberChoices(client);
        }
        // The mode pick lives in the account's choices, so a game restart, which gives the
        // client a new process number, does not lose it.
        var wanted = choice?.Autopilot == true ? "Auto-pilot" : choice?.Mode;
        if (wanted is { } remembered)
        {
            // Only a known mode other than Manual is applied. It also needs the client still on
            // Manual and no pick recorded for this process.
            if (remembered is not "Manual" && BotModes.All.Contains(remembered) &&
                client.BotMode == "Manual" && !_pickedModes.ContainsKey(client.ProcessId))
            {
                _pickedModes[client.ProcessId] = remembered;
                LoaderLog.Info("choices.mode-resumed", new { client.ProcessId, Mode = remembered });
                // Deliver the remembered mode so the widget and the running rotation
                // agree after a client restart.
                SetBotMode(client, remembered);
            }
        }
    }

    // The switches set once for every account and followed by every account after it.
    SharedSwitches Shared
    {
        get { lock (_choicesLock) { return _choices.Shared; } }
    }

    // Records the master mode, keyed by the client process, and writes the account's choices.
    void RememberMode(GameClientProcess client, string mode)
    {
        _pickedModes[client.ProcessId] = mode;
        RememberChoices(client);
    }

    /// <summary>
    /// The pause between one handshake and the next per attach.
    /// </summary>
    public TimeSpan AttachWatchPace { get; set; } = TimeSpan.FromSeconds(2);

    // Lives across ticks, so a running check is not restarted on every pass.
    readonly Dictionary<GameClientProcess, (long Until, long ReviewAt, Task<(bool Still, string? Step)>? Check)> _attachWatches = [];
    readonly Dictionary<GameClientProcess, string> _attachWatchSteps = [];
    // Clients the process watch has already presented to the automatic attach, so the
    // check stays one per process and not one per pass.
    readonly HashSet<int> _attachWatched = [];
    // When each pid was first offered.
    readonly Dictionary<int, long> _attachWatchStarted = [];

    readonly Dictionary<GameClientProcess, AutopilotState> _autopilot = [];
    readonly HashSet<GameClientProcess> _autopilotSwitching = [];

    // Everything configured from the file actually verified on the game client.
    readonly ConcurrentDictionary<GameClientProcess, Dictionary<string, int?>> _tweaksApplied = [];
    readonly ConcurrentDictionary<GameClientProcess, bool> _barKept = [];
    readonly ConcurrentDictionary<GameClientProcess, bool> _chainsHits = [];

    Func<DateTimeOffset> _checkpointClock = () => DateTimeOffset.UtcNow;

    // What every client holds by the end of the last checkpoint pass. The tick compares
    // against this rather than the client fields.
    Dictionary<long, CheckpointEntry> _checkpointHeld = [];

    // What the last instance of each character left behind, read once when the character
    // first binds.
    readonly Dictionary<long, CheckpointEntry> _checkpointLoaded = [];
    readonly Dictionary<long, (CheckpointEntry Entry, long Deadline)> _checkpointResuming = [];
    /// <summary>
    /// Halved from the minimum so that t minus this value cannot overflow. It still makes the very
    /// first tick count as due.
    /// </summary>
    long _checkpointWrittenMs = long.MinValue / 2;
    Task _checkpointWrite = Task.CompletedTask;

    AccountChoiceSet _choices = new();
    readonly object _choicesLock = new();

    // Starts empty, so the first bind always runs and a game client that is already
    // logged in when the loader starts is handled exactly like one that logs in later.
    readonly Dictionary<int, string?> _restored = [];
    readonly Dictionary<int, string> _pickedModes = [];
    readonly Dictionary<string, Task<GameData.GameNames>> _namesByFolder = new(StringComparer.OrdinalIgnoreCase);
    readonly List<Task> _nameLoads = [];
    readonly object _namesLock = new();
    readonly HashSet<GameClientProcess> _namesPending = [];
    DateTime _namesFailedAt = DateTime.MinValue;

    public ObservableCollection<GameClientProcess> Clients { get; } = [];

    Task _transition = Task.CompletedTask;
    Task _agentWork = Task.CompletedTask;

    /// <summary>
    /// The one-minute pause before asking an unanswered client again.
    /// </summary>
    public TimeSpan SeatAskPace { get; set; } = TimeSpan.FromMinutes(1);


    public TimeSpan NamesRetryDelay { get; init; } = TimeSpan.FromSeconds(10);

    string _discoveryStatus = string.Empty;

    // Filled on a background thread and drained on the UI thread.
    readonly ConcurrentQueue<string> _disconnected = new();

    [ObservableProperty]
    string _globalMapSearch = string.Empty;

    GameData.GameNames _names = GameData.GameNames.Empty;

    [ObservableProperty]
    string _globalModeSearch = string.Empty;

    readonly Dictionary<GameClientProcess, CancellationTokenSource> _defences = [];

    public Func<TimeSpan, CancellationToken, Task> DefenceDelay { get; set; } = Task.Delay;

    readonly DropBoard _sharedDrops = new(null);
    readonly Dictionary<GameClientProcess, (string Key, int Map, long Since, string Mode)> _errands = [];
    /// <summary>
    /// Values are TickCount64 milliseconds, not wall-clock time.
    /// </summary>
    readonly Dictionary<(GameClientProcess Client, string Key), long> _errandFailedAt = [];
    readonly Dictionary<(GameClientProcess Client, string Key), (long, long)> _errandAbovePrice = [];
    readonly HashSet<GameClientProcess> _errandShops = [];
    readonly HashSet<GameClientProcess> _resuming = [];
    readonly Dictionary<GameClientProcess, (string BotMode, int TravelTarget)> _beforeEvent = [];
    readonly Dictionary<GameClientProcess, uint> _eventCallsAnswered = [];
    readonly Dictionary<GameClientProcess, uint> _cardYieldLogged = [];
    readonly Dictionary<GameClientProcess, (uint, int)> _eventCallAnswers = [];
    readonly Dictionary<int, Task> _channelMoves = [];
    readonly Dictionary<int, int> _channelOrigins = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMemoryWarning))]
    string _memoryWarning = string.Empty;

    readonly HashSet<GameClientProcess> _noBellSaid = [];
    readonly HashSet<GameClientProcess> _minilandHeldSaid = [];
    readonly Dictionary<GameClientProcess, (AgentSession, bool, CancellationTokenSource, Task)> _packetLogs = [];

    public string PacketLogFolder { get; set; } = Path.Combine(LoaderLog.Directory, "packets");

    Func<DateTime> _reminderClock = () => DateTime.Now;

    readonly Dictionary<GameClientProcess, (CancellationTokenSource, Task)> _runs = [];
    readonly ConditionalWeakTable<GameClientProcess, Task> _lastLoops = new();
    volatile IReadOnlySet<long> _accountIds = new HashSet<long>();
    readonly IcebreakerBoard _icebreaker = new(null);
    volatile IReadOnlyList<string> _accountNames = Array.Empty<string>();
    volatile IReadOnlyDictionary<long, int> _accountLevels = new Dictionary<long, int>();
    volatile IReadOnlySet<long> _notQuesting = new HashSet<long>();
    volatile IReadOnlySet<long> _followersOnly = new HashSet<long>();

    public Func<TimeSpan, CancellationToken, Task> RunDelay { get; set; } = Task.Delay;

    readonly EntryOrder _gateOrder = new();
    readonly GroupBook _groups = new() { StoryRank = QuestAtlas.StoryRank };

    public ObservableCollection<BotGroupRow> BotGroupRows { get; } = [];

    readonly ConditionalWeakTable<AgentSession, AutoGroupRunner> _groupRunners = new();
    readonly ConditionalWeakTable<AgentSession, QuestRunner> _roomRunners = new();
    readonly ConditionalWeakTable<AgentSession, GroupJoinRunner> _joinRunners = new();
    readonly NosMallSchedule _nosMall = new(Path.Combine(ProfileStore.DefaultFolder, "nosmall-bonus.json"));
    readonly Lock _nosMallTurnLock = new();
    Task _scriptWork = Task.CompletedTask;

    public Func<TimeSpan, CancellationToken, Task> ScriptDelay { get; set; } = Task.Delay;

    readonly Dictionary<GameClientProcess, (CancellationTokenSource, SecurityWatch)> _watches = [];
    readonly HashSet<GameClientProcess> _messageWatches = [];
    readonly Dictionary<GameClientProcess, HashSet<string>> _observers = [];
    readonly HashSet<GameClientProcess> _observationDoubt = [];
    readonly Dictionary<GameClientProcess, SemaphoreSlim> _observationTurns = [];
    readonly Dictionary<GameClientProcess, string> _lastModes = [];
    string _appliedShortcuts = string.Empty;

    public TimeSpan ShutdownLookPace { get; set; } = TimeSpan.FromMilliseconds(250);

    public string PortalGraphPath { get; set; } = Path.Combine(ProfileStore.DefaultFolder, "portal-graph.json");

    readonly RouteMemory _routeMemory = new(Path.Combine(ProfileStore.DefaultFolder, "time-space-routes.json"), null);
    readonly TravelItemMemory _travelItems = new();
    readonly ConditionalWeakTable<AgentSession, LevelTripRunner> _levelTrips = new();
    readonly Dictionary<(long, int), (Position, long)> _tripSpots = [];
    readonly Lock _portalGraphLoad = new();

    public DashboardViewModel(IPlatformServices platform, bool start = true)
    {
        ArgumentNullException.ThrowIfNull(platform);
        _platform = platform;
        // With start off, no folder is created and no refresh runs.
        if (start)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create), "SolnoRio");
            Directory.CreateDirectory(folder);
            PartnerCards.Shared = new PartnerCards(Path.Combine(folder, "partner-skills.json"));
            Refresh();
        }
    }

    public string PlatformName => _platform.PlatformName;

    /// <summary>
    /// Created on first use.
    /// </summary>
    public InventoriesViewModel Inventories
        => _inventories ??= new InventoriesViewModel(Clients, SendInventoryActAsync);
}
