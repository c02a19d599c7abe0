using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.GameData;
using SolnoRio.Loader.Core.Licensing;

namespace SolnoRio.Loader.Core;

public sealed partial class DashboardViewModel : ObservableObject
{
    /// <summary>How long <see cref="_attachWatches"/> keeps an unload watch: long enough to outlast a
    /// real unload and not before one has a chance to finish.</summary>
    public const long AttachWatchMs = 5 * 60_000;

    /// <summary>How often an auto-piloted card's choice is looked at again.</summary>
    public const long AutopilotLookMs = 30_000;

    /// <summary>How many times the bot walks to a map's gate and still finds no Land of Death before it treats the window as over. One trip is how an opened window is picked up so the attack can start at once;
    /// the rest is the answer when that first trip raced the screen's own answer and was sent back. On a wiped queue there is no way down at all, and walking there again
    /// does not open one, it only stops the account watching the maps it came for.</summary>
    public const int AutopilotGateTrips = 2;

    /// <summary>How many times the bot may refuse the same joining offer before it walks out of the queue instead.</summary>
    public const int AutopilotRefusals = 3;

    /// <summary>How often the held answers are written out.</summary>
    public const long CheckpointRefreshMs = 60_000;

    /// <summary>How often a checkpoint that is waiting on the game is looked at again.</summary>
    public const long CheckpointResumeMs = 30_000;

    // --- Persisted runtime state ------------------------------------------------
    // An answer gathered before a close is carried over instead of asked again.

    /// <summary>Where <see cref="_checkpointStore"/> keeps the answers; null until one was given.</summary>
    private RuntimeCheckpointStore? _checkpointStore;

    /// <summary>True once the held answers changed and are waiting on <see cref="_checkpointStore"/>.</summary>
    private volatile bool _checkpointDirty;

    /// <summary>The message of the last refused checkpoint write, so the failure surfaces once
    /// instead of once a minute; null while the store writes.</summary>
    private string? _checkpointFailed;

    /// <summary>Set once the agent did something the file does not say yet, and kept until the file
    /// catches up, so a rewrite started beforehand cannot count as covering it.</summary>
    private volatile bool _checkpointUnsaved;

    // --- Account-choice checkpoint ----------------------------------------------
    // Kept in a file of its own rather than in the runtime checkpoint.

    /// <summary>Where <see cref="_choiceStore"/> keeps the settled account-screen answers; null until
    /// one was given.</summary>
    private AccountChoiceStore? _choiceStore;

    /// <summary>The message of the last refused account-choice write, so the failure surfaces once
    /// instead of once a minute.</summary>
    private string? _choicesRefused;

    /// <summary>True while this store's own answers are arriving, so they are not written straight
    /// back out.</summary>
    private bool _restoringChoices;

    private const string NoAgentNote = "Waiting for the agent: it attaches on its own once the game window is open";

    private readonly IPlatformServices _platform;
    private const int DeathBeeps = 5;
    private InventoriesViewModel _inventories;
    [ObservableProperty] private GameClientProcess? _selectedClient;
    [ObservableProperty] private int _clientCount;
    private bool _settingsOpen;
    private bool _agentCheckQueued;
    private bool _statePollQueued;
    private int _characterRound;
    private int _refreshRound;
    public const int TipEveryRefreshes = 8;
    private bool _discovering;
    /// <summary>
    /// One tick keeps both the agent connected to its server and the bot's state up to date:
    /// 100 ms is the rhythm NosTale itself moves at, so a read sees where a character stands now
    /// rather than where it stood when the last tick happened to land.
    /// </summary>
    public const int TicksPerSecond = 10;
    /// <summary>How long before the arrows fallback is tried again.</summary>
    private const long ArrowsFallbackAgainMs = 30_000;
    /// <summary>How many times the arrows fallback is tried.</summary>
    private const int ArrowsFallbackMaxTries = 3;
    /// <summary>After this many silences in a row the server is asked to put the agent back.</summary>
    private const int MaxAgentLossesInARow = 3;
    [ObservableProperty] private bool _isGlobalMapPickerOpen;
    [ObservableProperty] private MapEntry? _globalSelectedMap;
    [ObservableProperty] private bool _isGlobalModePickerOpen;
    [ObservableProperty] private GameClientProcess? _activePickerClient;
    [ObservableProperty] private double _pickerLeft;
    [ObservableProperty] private double _pickerTop;
    private const string ObservationDefence = "defence";
    /// <summary>How often the fight is read when nothing is left to watch on: a hit arrives this soon.</summary>
    public const int FightWatchMs = 100;
    /// <summary>How recent a beginning has to be before a late read may still start something; a
    /// player standing next to the account can start a jump several seconds before the read that
    /// sees it, and nothing that long ago would still be what is being asked about.</summary>
    public const long FightWatchFreshMs = 1000;
    private System.Threading.SynchronizationContext? _defenceUi;
    public const long ArrowErrandAgainMs = 10 * 60_000;
    public const long AbovePriceAgainMs = 60 * 60_000;
    public const long ArrowErrandMaxMs = 15 * 60_000;
    /// <summary>How many viewings one look at the shop is allowed before the bot reports the stock as seen.</summary>
    private const int SellerLooks = 10;
    /// <summary>How many times one look at the shop may hand the account back to the game before the bot reports the stock as seen; the room past one try is for a slow action, not for a shop that never answers.</summary>
    public const int ShopReturns = 2;
    /// <summary>The status the game's own arrow pack is reported under.</summary>
    public const string ArrowsBought = "arrows bought";
    /// <summary>The status the game's own seed pack is reported under.</summary>
    public const string SeedsBought = "seeds bought";
    private const string ArrowErrandDone = "errand: " + ArrowsBought;
    private const string SeedErrandDone = "errand: " + SeedsBought;
    private const string ArrowsKind = "arrows";
    private const string SeedsKind = "seeds";
    /// <summary>How long a stuck call is tried before it is given up on for good.</summary>
    public const long EventCallGiveUpMs = 5 * 60_000;
    [ObservableProperty] private bool _isGlobalSpPickerOpen;
    /// <summary>What the giving conversation would not offer, once the signals and the terminal step
    /// run out: the account is out of range, and a query the screen would not take costs nothing here.</summary>
    private const string NoGiverInSight = "no account in sight";
    /// <summary>How far from the giver the account can stand: the talk range.</summary>
    public const int GiverRange = 3;
    /// <summary>When traffic was first seen to stop while a memory alarm was under way, or null
    /// once something moved. A packet is not proof that anyone played, so a timer owned by an
    /// address decides how long a silent game is given before the account is put back.</summary>
    private DateTime? _channelMovesStoppedFor;
    /// <summary>The reading that started the recovery in progress, kept only while that recovery
    /// can still fail: once one runs, its failure path asks for the close, so its own writes are
    /// never overwritten and every byte pair already restored is left with the game.</summary>
    private MemoryAlarm? _memoryAlarm;
    public const string MinilandVisited = "mates' loyalty restored";
    private const string MinilandKind = "miniland";
    private const string MinilandErrandDone = "errand: " + MinilandVisited;
    /// <summary>The observation a capture is read under; also the name the per-observation setting uses.</summary>
    private const string ObservationPackets = "packets";
    /// <summary>How long the drain waits between reads (500 ms).</summary>
    public const int PacketLogDrainMs = 500;
    /// <summary>The packet log stops taking new records past this on-disk size (100 MB).</summary>
    public const long PacketLogMaxBytes = 100L << 20;
    /// <summary>How many days of packet logs are kept (2).</summary>
    public const int PacketLogKeepDays = 2;
    private DateTime? _remindersCheckedAt;
    private string? _scheduleRefused;
    private ISettingValues _settingValues;
    private PlanGate _planGate;
    private ISeatLeases? _seatLeases;
    /// <summary>
    /// How long one accepted game turn keeps the accepted behaviour until the next one.
    /// 650 ms: longer than the longest turn-animated step, so an
    /// endurance without a value cannot be paused between automatic actions.
    /// </summary>
    public const int TurnMs = 650;
    /// <summary>How long the short delays around a placement or a cast last (90 ms): long enough for the server
    /// to answer and for the delayed animation step to run.</summary>
    public const int CastTurnMs = 90;
    public const int InvitationWatchMs = 100;
    /// <summary>How often a running minigame gets one step of its own: 5 ms, so a multi-pass dig game
    /// uses the time the client pays its swings with instead of one tick per swing.</summary>
    public const int MinigameTurnMs = 5;
    /// <summary>How long an account keeps in place while nothing calls it (30 s).</summary>
    private const long WaitSaidAgainMs = 30_000;
    /// <summary>How many idle ticks pass before the stay is said: one tick is 650 ms, so a run is five seconds.</summary>
    private const int IdleTurnsBeforeSaying = 8;
    private EventPack _eventPack;
    /// <summary>
    /// The built-in tasks file already loaded, so its rows carry captions rather than raw type numbers. Dispatch
    /// keeps its own copy for the same purpose; the screen holds its own because it reads the settings before
    /// dispatch is constructed and never needs to reach that one.
    /// </summary>
    private BotGroupFile _botGroupFile;
    /// <summary>
    /// NosVille, where the encyclopaedia NPC lives and where a character is put
    /// when that NPC cannot be reached from where it is.
    /// </summary>
    private const int NosVilleMap = 1;
    /// <summary>
    /// Said when the specialist-first order stops being met inside one account's pass. Two clients
    /// run scripted work at the same time, and which card happens to be scheduling at the moment the
    /// patch lands is the race being measured, so it is not named on screen.
    /// </summary>
    internal const string SpecialistFirstReason = "the specialist card goes on before anything else";
    /// <summary>
    /// How many misses one account is allowed before the catching-up stops. The position can be caught
    /// while no fight is running, so this is never reached by the race; it is what keeps a desync, or a
    /// fight that never ends, from spending the whole run on it.
    /// </summary>
    private const int SpecialistFirstMisses = 3;
    /// <summary>How often an account that already moves is asked again. Restoring faster changed
    /// nothing, so the five seconds stay; what they are allowed to cost is held in one place.</summary>
    private const long WearAgainMs = 5_000;
    /// <summary>NosMall's overview map: the lobby screen every move toward the shop exits from,
    /// and the place every errand walk to the seller lands on.</summary>
    private int? _nosMallTurn;
    /// <summary>When a queued turn may still be nothing more than the action it queues: one tick, so the turn is
    /// taken at most 650 ms later and an owner that goes before it is never overwritten.</summary>
    private long _nosMallTurnUntil;
    private const string ObservationGuard = "guard";
    private const string ObservationAnswers = "answers";
    private const string ObservationFishing = "fishing";
    private const string ObservationAssist = "assist";
    private const string ObservationQuest = "quest";
    private const string ObservationCombat = "combat";
    private const string ObservationSpecialist = "specialist";
    private const string ObservationShop = "shop";
    private const string ObservationEventCall = "eventCall";
    private IAlertSink _alertSink;
    private IDisposable? _shortcuts;
    /// <summary>Set once the window has let go of whatever it held when it closes, so the fallback
    /// it runs across the operating system's close paths means nothing the second time.</summary>
    private bool _shuttingDown;
    private PortalGraph? _portalGraph;
    /// <summary>The build the graph was last requested for; a different build asks again.</summary>
    private string? _portalGraphBuild;
    /// <summary>Which map is dangerous at what level, recorded from the game data the same way the
    /// portal graph is recorded rather than written down anywhere. Keyed on the map-name strings it
    /// names its maps by, because those change when there is new content while the map ids do not; a
    /// new build recomputes it.</summary>
    private (GameNames Names, MapDanger Danger)? _mapDanger;
    /// <summary>Where each skill buys and what stands between the account and it: the same recording
    /// as <see cref="_mapDanger"/>. <c>_names</c> is the part of it the teaching guard reads: the
    /// very same instance, the very same rename, so the target it is handed is the one decided on.</summary>
    private (GameNames Names, LevelMaps Maps)? _levelMaps;
    /// <summary>How long a single fight is worth more than standing still.</summary>
    private const long TripSpotMs = 5 * 60_000;

    private void WatchForUnload(GameClientProcess client)
    {
        if (!_attachWatched.Add(client.ProcessId))
            return;
        long now = Environment.TickCount64;
        _attachWatchStarted[client.ProcessId] = now;
        _attachWatches[client] = (now + AttachWatchMs, now + (long)AttachWatchPace.TotalMilliseconds, null);
        LoaderLog.Info("agent.attach.watch.start", new { pid = client.ProcessId, seconds = AttachWatchMs / 1000, paceMs = (long)AttachWatchPace.TotalMilliseconds });
    }

    private void AttachWatchTick()
    {
        if (_attachWatches.Count == 0 || _shuttingDown)
            return;
        long now = Environment.TickCount64;
        foreach (var (client, watch) in _attachWatches.ToList())
        {
            string? end = !Clients.Contains(client) ? "closed" : client.AgentLink == AgentLink.Attached ? "attached" : null;
            var next = watch;
            if (end == null && watch.Check is { IsCompleted: true } check)
            {
                if (check.IsCompletedSuccessfully && !check.Result.Still && check.Result.Step == null)
                    end = "gone";
                long until = watch.Until;
                if (check.IsCompletedSuccessfully && check.Result.Step is { } step)
                {
                    until = Math.Max(until, now + AttachWatchMs);
                    if (!_attachWatchSteps.TryGetValue(client, out var lastSeen) || lastSeen != step)
                    {
                        _attachWatchSteps[client] = step;
                        LoaderLog.Info("agent.attach.watch.step", new { pid = client.ProcessId, step });
                        client.AgentNote = UiText.F("The old agent is stuck unloading: {0}. The bot attaches by itself as soon as it is gone.", step);
                    }
                }
                next = (until, now + (long)AttachWatchPace.TotalMilliseconds, null);
            }
            if (end == null && next.Check == null && now >= next.Until)
                end = "gave_up";
            if (end != null)
            {
                _attachWatches.Remove(client);
                _attachWatchSteps.Remove(client, out var lastStep);
                LoaderLog.Info("agent.attach.watch.end", new
                {
                    pid = client.ProcessId,
                    reason = end,
                    step = lastStep,
                    seconds = (now - _attachWatchStarted.GetValueOrDefault(client.ProcessId, now)) / 1000,
                });
                if (end == "gone" && client.AgentLink == AgentLink.Detached)
                {
                    EnqueueAgent(() => client.AgentLink == AgentLink.Detached && Clients.Contains(client)
                        ? AttachAsync(client, true, false)
                        : Task.CompletedTask);
                }
            }
            else
            {
                if (next.Check == null && now >= next.ReviewAt && client.AgentLink == AgentLink.Detached)
                {
                    int pid = client.ProcessId;
                    next = (next.Until, next.ReviewAt, Task.Run<(bool Still, string? Step)>(() => (_platform.AgentImageMapped(pid), _platform.AgentUnloadStep(pid))));
                }
                _attachWatches[client] = next;
            }
        }
    }

    private bool InAutopilot(GameClientProcess client) => _autopilot.ContainsKey(client);

    private void ForgetAutopilot(GameClientProcess client)
    {
        if (_autopilot.Remove(client))
        {
            client.Autopiloted = false;
            LoaderLog.Info("autopilot.off", new { pid = client.ProcessId });
        }
    }

    private AutopilotOptions? AutopilotSettings()
    {
        var values = _settingValues;
        if (values == null)
            return null;
        return new AutopilotOptions(
            values.Toggle("autopilot.lod"),
            values.Choice("autopilot.first"),
            values.Choice("autopilot.then"),
            BotModeSettings.JoinedTypes(values).Contains(1));
    }

    private DateTime AutopilotNow() => EventSchedule.NosTaleTime(new DateTimeOffset(_reminderClock()));

    private int LandOfDeathGateMap()
    {
        var values = _settingValues;
        if (values != null && NpcMaps.Of(values.Number("lod.gateNpc")) is { Count: > 0 } maps)
            return maps[0];
        return 0;
    }

    private long AutopilotGateMs(GameClientProcess client)
    {
        if (client.LastChannel is int channel && Autopilot.LandOfDeathUntil(AutopilotNow(), channel) is DateTime until)
            return Math.Max(1L, (long)(until - AutopilotNow()).TotalMilliseconds);
        return 0;
    }

    private string AutopilotActivity(GameClientProcess client)
    {
        if (!_autopilot.TryGetValue(client, out var state))
        {
            state = new AutopilotState();
            _autopilot[client] = state;
            client.Autopiloted = true;
        }
        var options = AutopilotSettings();
        if (options is null)
        {
            client.BotMode = "Manual";
            return "Manual";
        }
        DateTime now = AutopilotNow();
        NewPeriod(client, state, now);
        var (mode, why) = Autopilot.Choose(options, client.CharacterLevel, client.LastChannel, now, Skipped(state));
        int gate = LandOfDeathGateMap();
        MapEntry? walk = null;
        if (mode == "LoD" && gate != 0 && client.MapId != 0 && client.MapId != gate && client.MapId != EventModeOptions.LandOfDeathMap)
        {
            if (state.GateTrips < AutopilotGateTrips)
            {
                state.GateTrips++;
                state.OnGateTrip = true;
                walk = new MapEntry(gate, _names.Map(gate) ?? string.Create(CultureInfo.InvariantCulture, $"map {gate}"));
                why += ": walking to its gate first";
                mode = "Manual";
            }
            else
            {
                state.LandOfDeathDone = true;
                (mode, why) = Autopilot.Choose(options, client.CharacterLevel, client.LastChannel, now, Skipped(state));
            }
        }
        state.LookedAtMs = Environment.TickCount64;
        LoaderLog.Info("autopilot.choice", new
        {
            pid = client.ProcessId,
            mode,
            why,
            level = client.CharacterLevel,
            channel = client.LastChannel,
            map = client.MapId,
            ended = state.Ended.ToArray(),
            walkTo = walk?.Id,
        });
        client.BotMode = mode;
        if (mode != "Manual")
            Status = UiText.F("{0}: the auto-pilot plays {1}.", client.Display, UiText.T(mode));
        if (walk is not null)
            EnqueueAgent(() => StartTravelAsync(client, walk));
        return mode;
    }

    private static HashSet<string> Skipped(AutopilotState state)
    {
        if (!state.LandOfDeathDone)
            return state.Ended;
        return [.. state.Ended, "LoD"];
    }

    private static void NewPeriod(GameClientProcess client, AutopilotState state, DateTime now)
    {
        DateTime? window = client.LastChannel is int channel ? Autopilot.LandOfDeathUntil(now, channel) : null;
        if (state.LandOfDeathWindow != window)
        {
            state.LandOfDeathWindow = window;
            state.LandOfDeathDone = false;
            state.GateTrips = 0;
            state.OnGateTrip = false;
        }
        (DateTime Start, bool Late) period = Autopilot.Period(now, client.LastChannel);
        if (state.Period == period)
            return;
        if (state.Period.HasValue)
            LoaderLog.Info("autopilot.period", new { pid = client.ProcessId, start = period.Start, late = period.Late, ended = state.Ended.ToArray() });
        state.Period = period;
        state.Ended.Clear();
        state.Refusals.Clear();
    }

    private void ResumeAutopilot(GameClientProcess client, string endedMode, bool trip, string reason, bool errand)
    {
        if (!_autopilot.TryGetValue(client, out var state) || errand || client.BotMode != "Manual")
            return;
        if (!EventCall.ResumesAfter(reason))
        {
            LoaderLog.Info("autopilot.stopped", new { pid = client.ProcessId, mode = endedMode, reason });
            ForgetAutopilot(client);
            return;
        }
        if (trip)
        {
            if (state.OnGateTrip && client.MapId != LandOfDeathGateMap() && state.GateTrips >= AutopilotGateTrips)
                state.LandOfDeathDone = true;
            state.OnGateTrip = false;
        }
        else if (endedMode == "LoD")
        {
            state.LandOfDeathDone = true;
        }
        else if (endedMode != "Manual")
        {
            state.Ended.Add(endedMode);
        }
        LoaderLog.Info("autopilot.ended", new { pid = client.ProcessId, mode = trip ? "trip" : endedMode, reason, map = client.MapId });
        client.BotMode = "Auto-pilot";
        EnqueueAgent(() => ApplyBotModeAsync(client));
    }

    public void CheckAutopilot()
    {
        if (_autopilot.Count == 0 || AutopilotSettings() is not { } options)
            return;
        DateTime now = AutopilotNow();
        long tick = Environment.TickCount64;
        foreach (var (client, state) in _autopilot.ToArray())
        {
            if (!Clients.Contains(client))
            {
                _autopilot.Remove(client);
            }
            else if (!_autopilotSwitching.Contains(client) && tick - state.LookedAtMs >= AutopilotLookMs && AutopilotFree(client))
            {
                NewPeriod(client, state, now);
                var (wanted, _) = Autopilot.Choose(options, client.CharacterLevel, client.LastChannel, now, Skipped(state));
                if (wanted != client.AppliedBotMode)
                {
                    state.LookedAtMs = tick;
                    _autopilotSwitching.Add(client);
                    _ = SwitchAutopilotAsync(client, wanted);
                }
            }
        }
    }

    private bool AutopilotFree(GameClientProcess client)
    {
        bool free = client.Agent is not null
            && client.AgentLink == AgentLink.Attached
            && client.CharacterId.HasValue
            && !CalledToEvent(client)
            && !_errands.ContainsKey(client)
            && !_resuming.Contains(client)
            && client.TravelTarget == 0
            && client.BotMode == client.AppliedBotMode;
        return free
            && client.AppliedBotMode is not ("Events" or "LoD" or "Arena")
            && client.MapId is not (150 or 2004 or 2005 or 2009);
    }

    private bool BarKept(GameClientProcess client) => _barKept.TryGetValue(client, out var kept) && kept;

    private bool ChainsHits(GameClientProcess client) => _chainsHits.TryGetValue(client, out var hits) && hits;

    private Dictionary<string, int?> WantedTweaks(GameClientProcess client)
    {
        var wanted = new Dictionary<string, int?>();
        if (!(_planGate?.Allows("cheats") ?? true))
            return wanted;
        if (client.AppliedBotMode == "Combat")
            wanted["blockPortals"] = null;
        var values = _settingValues;
        if (!client.CheatEnabled || values == null)
            return wanted;
        WantTweak("talkFromFar", "talkFromFar", null, wanted, values);
        WantTweak("noMouseClickInverting", "noClickInversion", null, wanted, values);
        WantTweak("minimapEntities", "minimapEntities", null, wanted, values);
        WantTweak("attackSpeed", "attackSpeed", null, wanted, values);
        WantTweak("noStun", "noStun", null, wanted, values);
        WantTweak("seeInvisible", "seeInvisible", null, wanted, values);
        WantTweak("spyAct4", "spyAct4", null, wanted, values);
        WantTweak("hitAndRun", "hitAndRun", null, wanted, values);
        WantTweak("tacticalMode", "tacticalMode", null, wanted, values);
        WantTweak("fullMinimap", "fullMinimap", null, wanted, values);
        WantTweak("pickUpRange", "pickUpRange", null, wanted, values);
        WantTweak("rangeHack", "rangeHack", null, wanted, values);
        WantTweak("shortBar", "shortBar", Math.Clamp(values.Number("cheats.shortBarMs"), 100, 5000), wanted, values);
        if (TweakNames.TypedSpeed(values.Text("cheats.speed")) is int speed)
            WantTweak("speedHack", "speedHack", speed, wanted, values);
        WantTweak("zoomHack", "zoomHack", null, wanted, values);
        return wanted;
    }

    private void ApplyCheats(GameClientProcess client)
    {
        EnqueueAgent(() => ApplyCheatsAsync(client, false));
    }

    public void CheatSettingsChanged()
    {
        foreach (var client in Clients.Where(card => card.CheatEnabled || _tweaksApplied.ContainsKey(card)).ToList())
            ApplyCheats(client);
    }

    public void UseCheckpointStore(RuntimeCheckpointStore store, Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        _checkpointStore = store;
        _checkpointClock = clock ?? _checkpointClock;
        foreach (var (characterId, entry) in store.Load(_checkpointClock()))
        {
            _checkpointLoaded[characterId] = entry;
            _checkpointHeld[characterId] = entry;
        }
        foreach (var client in Clients)
            RestoreCheckpoint(client);
    }
}
