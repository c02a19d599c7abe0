using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.Licensing;
using SolnoRio.Stubs;
using SolnoRio.Loader.Stubs;
using SolnoRio.Loader.Views;
using Xunit;

namespace SolnoRio.Loader.Tests;

/// <summary>
/// The dashboard as the program starts it (<see cref="DashboardStart"/>, on the window's thread),
/// over stand-in worlds served as running game clients; then the rules its checks rest on.
/// </summary>
public class DashboardTests
{
    /// <summary>The dashboard over the worlds, with its settings and files in a folder of its own, and a plan's gate.</summary>
    internal sealed class Desk : IAsyncDisposable
    {
        public readonly SettingsStart Settings;
        public readonly DashboardViewModel Dashboard;
        readonly bool _ownsWorlds;

        public Desk(Plan plan = Plan.Free, WorldPlatform? worlds = null, string? folder = null, Action<Desk>? before = null,
            IPlatformServices? platform = null)
        {
            _ownsWorlds = worlds is null;
            Worlds = worlds ?? new WorldPlatform();
            Folder = folder ?? Path.Combine(Path.GetTempPath(), "solnorio-desk-" + Guid.NewGuid().ToString("N"));
            var gate = new PlanGate(() => new EffectiveAccess(plan, PlanCatalog.Embedded.CapabilitiesOf(plan), false));
            Settings = new SettingsStart(gate, new ProfileStore(Path.Combine(Folder, "ui-profile.json")));
            Start = new DashboardStart(platform ?? Worlds.Platform, Settings, gate, null, new HttpClient(), Folder, start: false);
            Dashboard = Start.Dashboard;
            Dashboard.RunDelay = (_, token) => Task.Delay(20, token);
            Dashboard.ScriptDelay = (_, _) => Task.CompletedTask;
            before?.Invoke(this);
            Dashboard.Refresh();
        }

        public WorldPlatform Worlds { get; }
        public string Folder { get; }
        public DashboardStart Start { get; }

        public SettingViewModel this[string key] => SettingsTests.Setting(Settings, key);

        public GameClientProcess Client(string name) => Dashboard.Clients.Single(client => client.CharacterName == name);

        /// <summary>Serves the world and waits until its card is attached and bound.</summary>
        public async Task<GameClientProcess> OpenAsync(World world)
        {
            Worlds.Serve(world);
            await Until(() => Dashboard.Clients.Any(client => client.CharacterName == world.Character.Name && client.AgentLink == AgentLink.Attached));
            return Client(world.Character.Name);
        }

        public async ValueTask DisposeAsync()
        {
            Dashboard.Shutdown();
            if (_ownsWorlds)
                await Worlds.DisposeAsync();
        }
    }

    internal static async Task Until(Func<bool> condition, int seconds = 15)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !condition();)
        {
            Assert.True(DateTime.UtcNow < until, "The dashboard did not get there in time.");
            await Task.Delay(20);
        }
    }

    internal static World Character(string name, int id, int level = 50, int map = 1, int channel = 1) =>
        new() { Character = new() { Id = id, Name = name, Level = level, Map = map, Channel = channel, X = 10, Y = 10 } };

    static DateTime Paris(int hour, int minute) => new(2027, 1, 12, hour - 1, minute, 0, DateTimeKind.Utc);

    [AvaloniaFact]
    public async Task TheClientsAreListedAttachedAndLeaveAndAStuckAgentShowsItsStepUntilItIsGone()
    {
        await using var worlds = new WorldPlatform();
        var stuck = new UnloadingPlatform(worlds.Platform);
        await using var desk = new Desk(worlds: worlds, platform: stuck, before: desk => desk.Dashboard.AttachWatchPace = TimeSpan.FromMilliseconds(50));
        var amberWorld = Character("Amber", 1001, level: 42);
        amberWorld.Quests.Add(new WorldQuest { Slot = 0, Quest = 1500, Goal = 1 });
        var amber = await desk.OpenAsync(amberWorld);
        var basil = await desk.OpenAsync(Character("Basil", 1002, map: 2, channel: 3));
        Assert.Equal((42, 1, 1), (amber.CharacterLevel, amber.MapId, amber.LastChannel));
        // The card's overview chips come from the snapshot: here the quest in progress.
        Assert.Contains(amber.Chips, chip => chip.IsQuest);
        Assert.Equal((2, 3, 2), (basil.MapId, basil.LastChannel, desk.Dashboard.ClientCount));
        // The window opens on the dashboard: a card per client.
        var window = new MainWindow(desk.Settings, desk.Dashboard);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["Amber", "Basil"], window.GetVisualDescendants().OfType<TextBlock>().Select(block => block.Text)
            .Where(text => text is "Amber" or "Basil"));
        Assert.Same(desk.Dashboard.Inventories, window.Inventories);

        await worlds.CloseAsync(basil.ProcessId);
        await Until(() => desk.Dashboard.Clients.Count == 1);
        Assert.Equal(AgentLink.Detached, basil.AgentLink);

        var cedar = worlds.Serve(Character("Cedar", 1003));
        stuck.Steps[cedar] = "unhooking the send hook";
        await Until(() => desk.Dashboard.Clients.FirstOrDefault(client => client.ProcessId == cedar)?.AgentNote?.Contains("unhooking the send hook") == true);
        var card = desk.Dashboard.Clients.Single(client => client.ProcessId == cedar);
        Assert.Equal(AgentLink.Detached, card.AgentLink);
        stuck.Steps[cedar] = "freeing the image";
        await Until(() => card.AgentNote?.Contains("freeing the image") == true);
        stuck.Steps.Remove(cedar);
        await Until(() => card.AgentLink == AgentLink.Attached && card.CharacterName == "Cedar");
        Assert.Null(card.AgentNote);
        Assert.Contains(TestSetup.LogLines("agent.attach.watch.end"), line =>
            line.GetProperty("fields").GetProperty("pid").GetInt32() == cedar && line.GetProperty("fields").GetProperty("reason").GetString() == "gone");

        // Closing the window lets the agents go.
        window.Close();
        await Until(() => !worlds.Platform.IsOpen(amber.Agent!));
    }

    [AvaloniaFact]
    public async Task ACharacterThatDiesCountsOneDeathOnItsCard()
    {
        await using var desk = new Desk();
        var amber = Character("Amber", 1001);
        var card = await desk.OpenAsync(amber);
        string Deaths() => card.StatRows.Single(row => row.Text == "Deaths").Detail;
        Assert.Equal("0", Deaths());

        amber.Character.Hp.Current = 0;
        await Until(() => Deaths() == "1");
        amber.Character.Hp.Current = 100;
        await Task.Delay(500);
        Assert.Equal("1", Deaths());
    }

    [AvaloniaFact]
    public async Task AModeForAllCardsStartsItsRunnerManualStopsItAndALockedModeSaysWhy()
    {
        await using var desk = new Desk(before: desk =>
        {
            desk["minigame.game"].Choice = "sawMill";
            desk["minigame.rounds"].NumberValue = 100;
            desk["minigame.playSeconds"].NumberValue = 600;
        });
        World Playing(string name, int id)
        {
            var world = Character(name, id);
            world.Minigame = JsonNode.Parse("""{ "open": true, "game": "sawMill", "phase": "entry", "score": 0, "level": 3 }""");
            return world;
        }
        var amber = Playing("Amber", 1001);
        var basil = Playing("Basil", 1002);
        var amberCard = await desk.OpenAsync(amber);
        var basilCard = await desk.OpenAsync(basil);

        desk.Dashboard.SetAllBotModes("Minigame");
        await Until(() => amber.Minigame?["score"]?.GetValue<int>() > 3 && basil.Minigame?["score"]?.GetValue<int>() > 3);
        Assert.Equal("Minigame", amberCard.AppliedBotMode);

        desk.Dashboard.SetBotMode(amberCard, "Manual");
        await Until(() => amberCard.AppliedBotMode == "Manual");
        var score = amber.Minigame!["score"]!.GetValue<int>();
        var other = basil.Minigame!["score"]!.GetValue<int>();
        await Until(() => basil.Minigame!["score"]!.GetValue<int>() > other + 3);
        Assert.Equal(score, amber.Minigame!["score"]!.GetValue<int>());

        // Quests need the plus plan: the card says so and stays as it was.
        desk.Dashboard.SetBotMode(amberCard, "Quest");
        await Until(() => desk.Dashboard.Status.Contains("Needs the plus plan."));
        Assert.Equal(("Manual", "Manual"), (amberCard.BotMode, amberCard.AppliedBotMode));
        Assert.Equal("Minigame", basilCard.AppliedBotMode);
    }

    [AvaloniaFact]
    public async Task AMapPickedIsTravelledToThroughThePortalsTheMapsShowAndTheTripSurvivesARestart()
    {
        await using var worlds = new WorldPlatform();
        // A fresh profile: no portal graph yet.
        var folder = Path.Combine(Path.GetTempPath(), "solnorio-desk-" + Guid.NewGuid().ToString("N"));
        var amber = Character("Amber", 1001);
        amber.Maps[1] = new() { Portals = [new() { X = 30, Y = 10, ToMap = 2, ToX = 1, ToY = 1 }] };
        amber.Maps[2] = new() { Portals = [new() { X = 5, Y = 5, ToMap = 3, ToX = 2, ToY = 2 }] };
        amber.Maps[3] = new() { Portals = [new() { X = 2, Y = 2, ToMap = 2, ToX = 5, ToY = 6 }] };
        var checkpoint = Path.Combine(folder, "runtime-checkpoint.json");

        // The first run takes one step and is closed half way.
        await using (var first = new Desk(worlds: worlds, folder: folder, before: desk => desk.Dashboard.RunDelay = (_, token) => Task.Delay(Timeout.Infinite, token)))
        {
            var card = await first.OpenAsync(amber);
            card.SelectedMap = new MapEntry(3, "map 3");
            await Until(() => File.Exists(checkpoint) && File.ReadAllText(checkpoint).Contains("\"trip\": 3"));
            Assert.Equal(1, amber.Character.Map);
        }

        await using var second = new Desk(worlds: worlds, folder: folder);
        await Until(() => amber.Character.Map == 3);
        await Until(() => second.Dashboard.Clients.Single().TravelTarget == 0);
        Assert.Contains(TestSetup.LogLines("checkpoint.restore"), line => line.GetProperty("fields").GetProperty("Travel").GetInt32() == 3);
        Assert.Equal([new RouteHop(1, 30, 10, 2), new RouteHop(2, 5, 5, 3)], PortalGraph.Load(Path.Combine(folder, "portal-graph.json")).Route(1, 3, null));

        // No portal known or seen leads to map 9: the trip ends once every one within reach was tried.
        second.Dashboard.Clients.Single().SelectedMap = new MapEntry(9, "map 9");
        await Until(() => second.Dashboard.Status.Contains("the trip to map 9 ended: no known route from map 3 to map 9"));
    }

    [AvaloniaFact]
    public async Task OnAFreshProfileJoinAGroupWalksTheMemberThroughThePortalItsMapShowsToTheLeaderAndTheGraphKeepsIt()
    {
        await using var desk = new Desk(before: desk => desk["automatic.group"].BoolValue = true);
        var group = JsonNode.Parse("""{"groupId":7,"members":[{"id":1001,"position":0},{"id":1002,"position":1}]}""");
        var (amber, basil) = (Character("Amber", 1001, map: 2), Character("Basil", 1002));
        (amber.Group, basil.Group) = (group, group!.DeepClone());
        basil.Maps[1] = new() { Portals = [new() { X = 12, Y = 10, ToMap = 2, ToX = 5, ToY = 5 }] };
        foreach (var world in new[] { amber, basil })
            desk.Dashboard.SetBotMode(await desk.OpenAsync(world), "Combat");
        await Until(() => (basil.Character.Map, basil.Character.X, basil.Character.Y) == (2, 10, 10));
        Assert.Equal([new RouteHop(1, 12, 10, 2)], PortalGraph.Load(Path.Combine(desk.Folder, "portal-graph.json")).Route(1, 2, null));
    }

    [AvaloniaFact]
    public async Task TheAutopilotPlaysTheFillerThenWalksToTheGateAndPlaysTheLandOfDeathOnceItOpens()
    {
        var clock = Paris(19, 30);
        await using var desk = new Desk(before: desk => desk.Dashboard.LocalClock = () => clock);
        WorldScene Gate() => new()
        {
            Npcs = [new() { Id = 3453, Vnum = EventModeOptions.LandOfDeathGate, X = 20, Y = 10,
                Runs = [new() { RunType = 150 }, new() { RunType = 150, RunSubtype = 1, ToMap = 150, ToX = 5, ToY = 5 }] }],
        };
        var amber = Character("Amber", 1001, level: 70);
        amber.Maps[1] = new() { Portals = [new() { X = 30, Y = 10, ToMap = 2, ToX = 18, ToY = 10 }] };
        amber.Maps[2] = Gate();
        // Basil stands by the gate: the dashboard learns its map from his card.
        var basil = Character("Basil", 1002, map: 2);
        basil.Maps[2] = Gate();
        await desk.OpenAsync(basil);
        var card = await desk.OpenAsync(amber);

        desk.Dashboard.SetBotMode(card, "Auto-pilot");
        await Until(() => card.AppliedBotMode == "Combat");
        Assert.True(card.Autopiloted);

        // At 20:05 the Land of Death is open on channel 1: the next look walks to its gate, then goes in.
        clock = Paris(20, 5);
        await Until(() => amber.Character.Map == 2, 45);
        await Until(() => amber.Character.Map == 150, 30);
        Assert.Equal("LoD", card.AppliedBotMode);
        Assert.Contains("talk 3453", amber.Said);
    }

    [AvaloniaFact]
    public async Task AnInvitationOfAJoinedEventIsAnsweredAndTheModeComesBackOnceTheEventIsOver()
    {
        await using var desk = new Desk(before: desk => desk["events.instantCombat"].BoolValue = true);
        var amber = Character("Amber", 1001);
        var card = await desk.OpenAsync(amber);
        desk.Dashboard.SetBotMode(card, "Combat");
        await Until(() => card.AppliedBotMode == "Combat");

        amber.Dialog = new() { Sequence = 7, Topic = "event", Type = 1, Message = "Instant Combat" };
        await Until(() => amber.Said.Contains("register event"));
        await Until(() => card.AppliedBotMode == "Events");
        (amber.Character.Map, amber.Epochs.Scene) = (2004, 2);
        await Until(() => card.MapId == 2004);
        await Task.Delay(200);
        Assert.Equal("Events", card.AppliedBotMode);
        (amber.Character.Map, amber.Epochs.Scene) = (1, 3);
        await Until(() => card.AppliedBotMode == "Combat");
        Assert.Contains(TestSetup.LogLines("events.call.resume"), line => line.GetProperty("fields").GetProperty("Mode").GetString() == "Combat");
    }

    [AvaloniaFact]
    public async Task TheInstantCombatMovesFreeAccountsToTheirChannelBeforeTheEvenHourAndBackAfter()
    {
        var clock = Paris(13, 56);
        await using var desk = new Desk(before: desk =>
        {
            desk["events.combatChannels"].BoolValue = true;
            desk.Dashboard.LocalClock = () => clock;
        });
        var high = Character("High", 1001, level: 85, channel: 3);
        var low = Character("Low", 1002, level: 50, channel: 1);
        var fits = Character("Fits", 1003, level: 50, channel: 2);
        // In the Land of Death an account is not taken away.
        var inside = Character("Inside", 1004, level: 85, map: 150, channel: 3);
        foreach (var world in new[] { high, low, fits, inside })
            Worlds(desk).Serve(world);
        await Until(() => (high.Character.Channel, low.Character.Channel) == (1, 2));
        Assert.Equal((2, 3), (fits.Character.Channel, inside.Character.Channel));

        clock = Paris(14, 4);
        await Until(() => (high.Character.Channel, low.Character.Channel) == (3, 1));
        Assert.Equal((2, 3), (fits.Character.Channel, inside.Character.Channel));
    }

    static WorldPlatform Worlds(Desk desk) => desk.Worlds;

    static List<JsonElement> Tweaks(World world) => [.. world.Dispatched.Select(line => JsonDocument.Parse(line).RootElement)
        .Where(message => message.GetProperty("type").GetString() == "tweaks")];

    [AvaloniaFact]
    public async Task OnTheFreePlanTheCheatSwitchAndALockedModeSayWhyAndAreNotRememberedAndBehindTheGateTheTweaksReachTheAgent()
    {
        await using (var free = new Desk(before: desk => desk["cheats.talkFromFar"].BoolValue = true))
        {
            var amber = Character("Amber", 1001);
            var card = await free.OpenAsync(amber);
            card.CheatEnabled = true;
            await Until(() => !card.CheatEnabled);
            Assert.Equal("Amber: Cheats does not start: Needs the plus plan.", free.Dashboard.Status);
            free.Dashboard.SetBotMode(card, "Quest");
            await Until(() => free.Dashboard.Status == "Amber: Quest does not start: Needs the plus plan.");
            var kept = new AccountChoiceStore(Path.Combine(free.Folder, "account-choices.json")).Load();
            Assert.Equal((false, null), (kept.Shared.Cheat, kept.Find("Amber")?.Mode));
            Assert.Empty(Tweaks(amber));
        }

        await using var plus = new Desk(Plan.Plus, before: desk =>
        {
            desk["cheats.talkFromFar"].BoolValue = true;
            desk["cheats.shortBar"].BoolValue = true;
            desk["cheats.shortBarMs"].NumberValue = 50;
        });
        var basil = Character("Basil", 1002);
        var basilCard = await plus.OpenAsync(basil);
        basilCard.CheatEnabled = true;
        await Until(() => Tweaks(basil).Count == 1);
        var set = Tweaks(basil)[0].GetProperty("set");
        Assert.Equal(JsonValueKind.Null, set.GetProperty("talkFromFar").ValueKind);
        Assert.Equal(100, set.GetProperty("shortBar").GetInt32());

        plus["cheats.talkFromFar"].BoolValue = false;
        plus["cheats.zoomHack"].BoolValue = true;
        await Until(() => Tweaks(basil).Count >= 2 && Tweaks(basil)[^1].GetProperty("set").TryGetProperty("zoomHack", out _));
        var change = Tweaks(basil)[^1];
        Assert.Equal(["zoomHack"], change.GetProperty("set").EnumerateObject().Select(tweak => tweak.Name));
        Assert.Equal(["talkFromFar"], change.GetProperty("clear").EnumerateArray().Select(key => key.GetString()));
    }

    static World Wearing(string name, int id, int card)
    {
        var world = Character(name, id);
        world.Bags = [new() { Type = 8, Slots = 18, Items = [new() { Slot = SpInventory.SpEquipType, Vnum = card, EquipType = SpInventory.SpEquipType }] }];
        return world;
    }

    [AvaloniaFact]
    public async Task AReminderChimesItsLeadBeforeTheEventOnceAndABadListIsSaidOnce()
    {
        var now = new DateTime(2027, 1, 12, 19, 49, 0);
        await using var desk = new Desk(before: desk =>
        {
            desk.Dashboard.LocalClock = () => now;
            desk["tools.reminderLead"].NumberValue = 10;
            desk["tools.reminders"].TextValue = "20:00 rainbow";
        });
        await Task.Delay(1500);
        now = now.AddSeconds(90);
        await Until(() => desk.Dashboard.Status == "rainbow starts in 10 minutes (20:00)");
        Assert.Single(TestSetup.LogLines("reminders.chime"), line => line.GetProperty("fields").GetProperty("chime").GetString()!.StartsWith("rainbow", StringComparison.Ordinal));

        desk["tools.reminders"].TextValue = "8pm rainbow";
        await Until(() => desk.Dashboard.Status.StartsWith("\"8pm rainbow\": start each entry with a time", StringComparison.Ordinal));
    }

    [AvaloniaFact]
    public async Task TheSpecialistCardGoesOnEveryAccountTheRichestFreeGiverIsFoundAndLowMemoryAlertsOnce()
    {
        using var webhook = new AlertWebhookReceiver();
        int? memory = 80;
        await using var desk = new Desk(before: desk => desk["tools.alertWebhook"].TextValue = webhook.Url.ToString());
        var amber = Wearing("Amber", 1001, 901);
        var basil = Wearing("Basil", 1002, 903);
        await desk.OpenAsync(amber);
        await desk.OpenAsync(basil);
        await Until(() => desk.Dashboard.GlobalSpChoices[0].Wearing == 2);
        Assert.Equal("Put on the specialist card each account wears (2 of 2)", desk.Dashboard.GlobalSpChoices[0].Label);
        desk.Dashboard.PutOnWornSpOnAll();
        await Until(() => amber.Said.Contains("spTransform 901") && basil.Said.Contains("spTransform 903"));
        Assert.Equal(901, desk.Client("Amber").WantedSp);

        // Gold: the richest account on another reachable map that keeps the reserve.
        var rich = Character("Rich", 1003, map: 3);
        rich.Character.Gold = 900_000;
        var near = Character("Near", 1004, map: 1);
        near.Character.Gold = 2_000_000;
        var poor = Character("Poor", 1005, map: 2);
        poor.Character.Gold = 120_000;
        foreach (var world in new[] { rich, near, poor })
            await desk.OpenAsync(world);
        var graph = new PortalGraph();
        graph.Add(new RouteHop(1, 1, 1, 2));
        graph.Add(new RouteHop(1, 2, 2, 3));
        var giver = await desk.Dashboard.FarGiverAsync(desk.Client("Amber"), 100_000, graph, MapDanger.None, 50, 1, null, CancellationToken.None);
        Assert.Equal(("Rich", 3), (giver!.Value.Giver.CharacterName, giver.Value.Map));

        desk.Dashboard.UseMemoryProbe(() => memory);
        Assert.False(desk.Dashboard.HasMemoryWarning);
        memory = 91;
        await Until(() => desk.Dashboard.HasMemoryWarning);
        Assert.Contains("91%", desk.Dashboard.MemoryWarning);
        memory = 88;
        await Until(() => desk.Dashboard.MemoryWarning.Contains("88%"));
        await Until(() => !webhook.Messages.IsEmpty);
        memory = 84;
        await Until(() => !desk.Dashboard.HasMemoryWarning);
        Assert.Single(webhook.Messages);
        Assert.Contains("out of memory (91%", JsonDocument.Parse(webhook.Messages.Single()).RootElement.GetProperty("content").GetString());
        // The log names the level each change crossed: raised at 90, cleared under 85.
        int Threshold(string change, int percent) => TestSetup.LogLines(change).Select(line => line.GetProperty("fields"))
            .Single(fields => fields.GetProperty("Percent").GetInt32() == percent).GetProperty("Threshold").GetInt32();
        Assert.Equal((90, 85), (Threshold("memory.commit.high", 91), Threshold("memory.commit.ok", 84)));
    }

    [AvaloniaFact]
    public async Task AnotherAccountInTheSameProcessGetsItsOwnChoicesWithoutWritingOverThem()
    {
        var folder = Path.Combine(Path.GetTempPath(), "solnorio-desk-" + Guid.NewGuid().ToString("N"));
        var file = new AccountChoiceStore(Path.Combine(folder, "account-choices.json"));
        file.Save(new AccountChoiceSet { Accounts = { ["Basil"] = new AccountChoice { Map = 5, Resistance = 3 } } });
        await using var desk = new Desk(folder: folder);
        var world = Character("Amber", 1001);
        var card = await desk.OpenAsync(world);
        card.WantedResistance = 2;

        (world.Character.Id, world.Character.Name) = (1002, "Basil");
        await Until(() => card.CharacterName == "Basil" && card.SelectedMap?.Id == 5);
        Assert.Equal(3, card.WantedResistance);
        var saved = file.Load();
        Assert.Equal((5, 3, 2), (saved.Find("Basil")!.Map, saved.Find("Basil")!.Resistance, saved.Find("Amber")!.Resistance));
    }

    [AvaloniaFact]
    public async Task CombatModeSitsALowCharacterDownAndStandsItUpWhenItIsHit()
    {
        await using var desk = new Desk();
        var amber = Character("Amber", 1001);
        amber.Character.Hp.Current = 20;
        var card = await desk.OpenAsync(amber);
        desk.Dashboard.SetBotMode(card, "Combat");
        await Until(() => amber.Character.Sitting);
        amber.Scene.Monsters.Add(new() { Id = 7, Vnum = 100, X = 12, Y = 10, Aggressive = true });
        await Until(() => !amber.Character.Sitting);
    }

    [AvaloniaFact]
    public async Task QuestModeBehindThePlusPlanKillsWithTheTickedSkillAndFollowsTheQuestOn()
    {
        var (game, folder) = (Path.Combine(Path.GetTempPath(), "solnorio-game-" + Guid.NewGuid().ToString("N")), Path.Combine(Path.GetTempPath(), "solnorio-desk-" + Guid.NewGuid().ToString("N")));
        GameDataMaker.Make(game);
        await using var worlds = new WorldPlatform();
        await using var desk = new Desk(Plan.Plus, worlds, folder, platform: new UnloadingPlatform(worlds.Platform) { Game = game });
        var amber = Character("Amber", 1001, map: 2);
        amber.Skills = JsonNode.Parse("""{"skills":[{"vnum":240,"castId":3,"range":4,"mpCost":0,"onCooldown":false,"targetMode":0,"targetSide":0,"zone":0}]}""");
        amber.Maps[2] = new() { Monsters = [new() { Id = 4100, Vnum = 100, X = 12, Y = 10 }], Npcs = [new() { Id = 3300, Vnum = 300, X = 11, Y = 11 }] };
        amber.Quests.Add(new WorldQuest { Slot = 5, Quest = 1000, Goal = 1, Objectives = [new() { Current = 4, Maximum = 5, Monster = 100 }] });
        var card = await desk.OpenAsync(amber);
        var window = new MainWindow(desk.Settings, desk.Dashboard);
        window.Show();
        (await SettingsScreenTests.SkillBoxesAsync(window, desk.Settings, "240"))[0].IsChecked = true;
        await Until(() => desk.Dashboard.Names.QuestDefinition(1000) is not null);

        // The last toad falls to the ticked skill's cast; the quest is done and handed in to the elder.
        desk.Dashboard.SetBotMode(card, "Quest");
        await Until(() => amber.Said.Contains("talk 3300"));
        Assert.Equal(["cast 3 on 4100", "talk 3300"], amber.Said.Take(2));
        Assert.True(amber.Quests[0].Finished);
        window.Close();
    }

    [Fact]
    public void TheAutopilotsStretchesTheCallsItHearsAndTheTypedValuesFollowTheirRules()
    {
        // A stretch starts when the Instant Combat is over (:03 past an even hour), or when the Land of Death closes on the channel.
        Assert.Equal((new DateTime(2027, 1, 12, 14, 3, 0), false), Autopilot.Period(new(2027, 1, 12, 15, 30, 0), 1));
        Assert.Equal((new DateTime(2027, 1, 12, 12, 3, 0), false), Autopilot.Period(new(2027, 1, 12, 14, 2, 0), 1));
        Assert.Equal((new DateTime(2027, 1, 12, 21, 0, 0), true), Autopilot.Period(new(2027, 1, 12, 21, 30, 0), 1));
        Assert.Equal((new DateTime(2027, 1, 12, 20, 3, 0), false), Autopilot.Period(new(2027, 1, 12, 21, 30, 0), null));
        Assert.Equal((new DateTime(2027, 1, 16, 15, 0, 0), true), Autopilot.Period(new(2027, 1, 16, 15, 10, 0), 2));

        // The Instant Combat calls with an invitation of its type at most a minute old, never inside the Land of Death.
        static ReceiveSnapshot Seen(int type, long ageMs) => new()
        {
            On = true, Dialog = new DialogShown(3, ageMs, DialogAnswerKind.Choice, "event", "", true, true, type, null),
        };
        Assert.True(EventCall.InstantCombatCalls(Seen(1, 60_000), 1));
        Assert.False(EventCall.InstantCombatCalls(Seen(1, 60_001), 1));
        Assert.False(EventCall.InstantCombatCalls(Seen(8, 0), 1));
        Assert.False(EventCall.InstantCombatCalls(Seen(1, 0), 150));

        var start = SettingsTests.Start();
        SettingsTests.Setting(start, "events.rainbowBattle").BoolValue = true;
        SettingsTests.Setting(start, "events.instantCombat").BoolValue = true;
        Assert.Equal([1, 8], BotModeSettings.JoinedTypes(start.Values));

        Assert.Equal([12, 59, null, null, null, null], new[] { "12", " 59 ", "0", "60", "fast", "" }.Select(TweakNames.TypedSpeed));
    }

    [Fact]
    public void TheCheckpointAndChoiceFilesKeepWhatIsFreshAndRefuseWhatCannotBeRead()
    {
        var folder = Path.Combine(Path.GetTempPath(), "solnorio-files-" + Guid.NewGuid().ToString("N"));
        var store = new RuntimeCheckpointStore(Path.Combine(folder, "checkpoint.json"));
        var now = DateTimeOffset.UtcNow;
        Assert.Empty(store.Load(now));
        var fresh = new CheckpointEntry(now, 0, new CheckpointErrand("Manual", "arrows", 5),
            new Dictionary<string, DateTimeOffset> { ["arrows"] = now.AddMinutes(-1) });
        var stale = new CheckpointEntry(now - RuntimeCheckpointStore.MaxAge - TimeSpan.FromSeconds(1), 7, null, null);
        store.Save(new Dictionary<long, CheckpointEntry> { [1] = fresh, [2] = stale });
        var (character, loaded) = Assert.Single(store.Load(now));
        Assert.Equal(1, character);
        Assert.True(loaded.SameAs(fresh with { SavedAt = now.AddHours(1) }));
        Assert.False(loaded.SameAs(fresh with { ErrandFailed = null }));
        Assert.True(new CheckpointEntry(now, 0, null, new Dictionary<string, DateTimeOffset>()).IsEmpty);
        Assert.False(stale.IsEmpty);
        File.WriteAllText(store.Path, "[");
        Assert.Empty(store.Load(now));

        var choices = new AccountChoiceStore(Path.Combine(folder, "choices.json"));
        Assert.Empty(choices.Load().Accounts);
        choices.Save(new AccountChoiceSet
        {
            Shared = new(Security: true),
            Accounts = { ["Amber"] = new AccountChoice { Map = 3, Conditions = new Dictionary<int, SkillCondition> { [11] = new("hpBelow", 40) } } },
        });
        var back = choices.Load();
        Assert.Equal((3, new SkillCondition("hpBelow", 40), true), (back.Find("Amber")!.Map, back.Find("Amber")!.Conditions![11], back.Shared.Security));
        Assert.Null(back.Find("amber"));
        File.WriteAllText(choices.Path, "{ \"accounts\": 3 }");
        Assert.Throws<InvalidDataException>(choices.Load);
    }

    [Fact]
    public async Task AChannelHopStopsAtTheLoginStepRefusedAndAnAlertNeedsAWebhook()
    {
        await using var worlds = new WorldPlatform();
        var world = Character("Amber", 1001);
        var session = await worlds.AttachAsync(world);
        Task NoWait(TimeSpan wait, CancellationToken token) => Task.CompletedTask;
        Assert.True((await ChannelHop.RunAsync(worlds.Platform, session, 4, NoWait, default)).Completed);
        var revision = world.Revision;
        Assert.True((await ChannelHop.RunAsync(worlds.Platform, session, 4, NoWait, default)).Completed);
        Assert.Equal((4, revision), (world.Character.Channel, world.Revision));

        // Already out at the channel list: the hop's own way out is refused and it says where.
        var state = await worlds.Platform.GetAgentStateAsync(session, default);
        await worlds.Platform.ActAsync(session, AgentActRequest.LoginStep(new ActionContext(1001, 1, state.Epochs.Scene), "leave"), default);
        var refused = await ChannelHop.RunAsync(worlds.Platform, session, 2, NoWait, default);
        Assert.Equal((false, "leave", "wrong_state"), (refused.Completed, refused.StoppedAt, refused.Reason));

        using var webhook = new AlertWebhookReceiver();
        using var http = new HttpClient();
        Assert.Equal(DiscordResult.Rejected, await new DiscordAlertSink(http, () => "").SendAsync("a"));
        Assert.Equal(DiscordResult.Rejected, await new DiscordAlertSink(http, () => "not an address").SendAsync("b"));
        Assert.Equal(DiscordResult.Sent, await new DiscordAlertSink(http, () => webhook.Url.ToString()).SendAsync("c"));
        Assert.Equal("c", JsonDocument.Parse(Assert.Single(webhook.Messages)).RootElement.GetProperty("content").GetString());
    }

    /// <summary>The program's platform, with an old agent stuck unloading in the processes it is given a step for, and the game folder given.</summary>
    internal sealed class UnloadingPlatform(IPlatformServices platform) : IPlatformServices
    {
        public readonly Dictionary<int, string> Steps = [];
        public string? Game { get; init; }
        public string? GameFolder(int processId) => Game;

        public string PlatformName => platform.PlatformName;
        public IReadOnlyList<int> FindClients() => platform.FindClients();
        public Task<AgentSession> AttachAsync(int processId, CancellationToken cancellationToken) => Steps.ContainsKey(processId)
            ? throw new IOException("the old agent still holds the pipe") : platform.AttachAsync(processId, cancellationToken);
        public void Detach(AgentSession session) => platform.Detach(session);
        public bool AgentImageMapped(int processId) => Steps.ContainsKey(processId);
        public string? AgentUnloadStep(int processId) => Steps.GetValueOrDefault(processId);
        public Task<AgentSnapshot> GetAgentStateAsync(AgentSession session, CancellationToken cancellationToken) => platform.GetAgentStateAsync(session, cancellationToken);
        public Task<CharacterSnapshot> GetAgentCharacterAsync(AgentSession session, CancellationToken cancellationToken) => platform.GetAgentCharacterAsync(session, cancellationToken);
        public Task<SceneSnapshot> GetAgentSceneAsync(AgentSession session, CancellationToken cancellationToken) => platform.GetAgentSceneAsync(session, cancellationToken);
        public Task<ReceiveSnapshot> ReceiveAsync(AgentSession session, string topic, CancellationToken cancellationToken) => platform.ReceiveAsync(session, topic, cancellationToken);
        public Task<AgentActResult> ActAsync(AgentSession session, AgentActRequest request, CancellationToken cancellationToken) => platform.ActAsync(session, request, cancellationToken);
        public Task<JsonElement> DispatchAsync(AgentSession session, string json, CancellationToken cancellationToken) => platform.DispatchAsync(session, json, cancellationToken);
    }
}

/// <summary>The dashboard's choices over restarts, and a new user's HOME, which is the whole process's: alone, after the others.</summary>
[Collection(nameof(SettingsScreenTests))]
public class DashboardChoicesTests
{
    [AvaloniaFact]
    public async Task TwoAccountsChoicesAndSharedSwitchesComeBackAfterARestartAnUnreadableFileStaysAsItIsAndANewHomeHoldsTheFiles()
    {
        await using var worlds = new WorldPlatform();
        var folder = Path.Combine(Path.GetTempPath(), "solnorio-desk-" + Guid.NewGuid().ToString("N"));
        var (amber, basil) = (DashboardTests.Character("Amber", 1001), DashboardTests.Character("Basil", 1002, map: 2));
        await using (var first = new DashboardTests.Desk(worlds: worlds, folder: folder))
        {
            var amberCard = await first.OpenAsync(amber);
            var basilCard = await first.OpenAsync(basil);
            amberCard.RestoreSkills([11, 12]);
            amberCard.SecurityEnabled = true;
            // Eco set on the other card keeps the Security switch, and both follow on every card.
            first.Dashboard.ToggleEco(basilCard);
            await DashboardTests.Until(() => amberCard.PerformanceEnabled);
            Assert.True(basilCard.SecurityEnabled);
            first.Dashboard.SetBotMode(basilCard, "Combat");
            (amberCard.SelectedMap, basilCard.SelectedMap) = (new MapEntry(1, "map 1"), new MapEntry(2, "map 2"));
        }

        await using (var second = new DashboardTests.Desk(worlds: worlds, folder: folder))
        {
            // The window opens before the clients bind, as the program's does: each card's picker shows its map.
            var window = new MainWindow(second.Settings, second.Dashboard);
            window.Show();
            await DashboardTests.Until(() => second.Dashboard.Clients.Count(card => card.CharacterName is not null) == 2);
            var (amberCard, basilCard) = (second.Client("Amber"), second.Client("Basil"));
            await DashboardTests.Until(() => basilCard.AppliedBotMode == "Combat" && amberCard.PerformanceEnabled && basilCard.PerformanceEnabled);
            Assert.True(amberCard.SecurityEnabled && basilCard.SecurityEnabled);
            Assert.Equal([11, 12], amberCard.TickedSkills);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal([1, 2], window.GetVisualDescendants().OfType<ComboBox>().Select(box => box.SelectedItem).OfType<MapEntry>().Select(map => map.Id));
            window.Close();
        }

        var file = Path.Combine(folder, "account-choices.json");
        File.WriteAllText(file, "{ not json");
        await using (var third = new DashboardTests.Desk(worlds: worlds, folder: folder))
        {
            Assert.StartsWith("Choices are not remembered this session:", third.Dashboard.Status);
            await DashboardTests.Until(() => third.Dashboard.Clients.Count(card => card.CharacterName is not null) == 2);
            third.Client("Amber").SecurityEnabled = true;
            third.Client("Basil").SelectedMap = new MapEntry(1, "map 1");
            third.Dashboard.SetBotMode(third.Client("Amber"), "Combat");
            Assert.Equal("{ not json", File.ReadAllText(file));
        }

        // A new user's home without its data folders: the program's files go under it.
        var home = Directory.CreateTempSubdirectory("solnorio-home-").FullName;
        var was = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", home);
        try
        {
            Assert.Equal(Path.Combine(home, ".config", "SolnoRio", "ui-profile.json"), new ProfileStore().Path);
            new DashboardViewModel(worlds.Platform).Shutdown();
            Assert.True(Directory.Exists(Path.Combine(home, ".local", "share", "SolnoRio")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", was);
        }
    }
}
