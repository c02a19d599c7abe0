/*
 * Drives the main window headlessly to check the settings screen: the tree and page it shows,
 * edits reaching the stored values, lock and unread-page notes, and the switch between English and
 * French reaching every tab at once. Tests build their settings through the helpers of
 * SettingsTests, imported statically, then show a MainWindow and run the queued UI jobs before
 * reading controls. UiText's language is one for the whole process, so each language test restores
 * English in a finally block and the collection disables parallel runs. SkillBoxesAsync is shared
 * with other tests: it opens the Combat page, sets a Manual rotation and polls until the skill
 * tick boxes match the expected labels.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.Licensing;
using SolnoRio.Loader.Stubs;
using SolnoRio.Loader.Views;
using Xunit;
using static SolnoRio.Loader.Tests.SettingsTests;

namespace SolnoRio.Loader.Tests;

/// <summary>The window's language is one for the whole program: these run alone, after the others.</summary>
[CollectionDefinition(nameof(SettingsScreenTests), DisableParallelization = true)]
public class SettingsScreenCollection;

/// <summary>The settings screen in the main window, and the window's language.</summary>
[Collection(nameof(SettingsScreenTests))]
public class SettingsScreenTests
{
    /// <summary>
    /// Finds the first effectively visible control of type T that passes the optional filter,
    /// skipping hidden ones of the same type earlier in the tree; First throws when none is shown,
    /// so a test fails on a hidden or absent control.
    /// </summary>
    static T Shown<T>(Control root, Func<T, bool>? which = null) where T : Control
        => root.GetVisualDescendants().OfType<T>().First(control => control.IsEffectivelyVisible && (which?.Invoke(control) ?? true));

    [AvaloniaFact]
    public void TheSettingsViewShowsAPageAndAToggleEditsItsValue()
    {
        var start = Start();
        var window = new MainWindow(start);
        window.Show();
        window.Tabs.SelectedItem = window.SettingsTab;
        start.Open("autopilot");
        // Draining the queued UI jobs lets the page chosen by Open reach the view before the
        // assertions read its controls.
        Dispatcher.UIThread.RunJobs();
        var view = Assert.IsType<SettingsView>(window.SettingsTab.Content);

        Assert.Equal("Auto-pilot", view.PageTitle.Text);
        // Five items match the five headings that SettingsTests lists: Bot Mode, Automatic,
        // Security, Cheat and General.
        Assert.Equal(5, view.Tree.ItemCount);
        var toggle = Shown<ToggleSwitch>(view);
        // Turning the switch off writes straight through to the stored values, so Toggle reads
        // false without any separate save step.
        toggle.IsChecked = false;
        Assert.False(start.Values.Toggle("autopilot.lod"));

        // A heading chosen in the tree opens its first page: the cheats, locked on the free plan.
        view.Tree.SelectedItem = start.Settings.Groups.Single(heading => heading.Category == FeatureCategory.Cheat);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Cheats", view.PageTitle.Text);
        Assert.True(view.LockNote.IsEffectivelyVisible);
        Assert.Equal("Needs the plus plan.", view.LockNote.Text);

        // A number is kept within its range; a page nothing reads says so.
        start.Open("lod");
        Dispatcher.UIThread.RunJobs();
        // Typing 1000000 into the box stores 99999, the highest value the setting keeps.
        Shown<NumericUpDown>(view).Text = "1000000";
        Assert.Equal(99999, start.Values.Number("lod.gateNpc"));
        start.Open("pickup");
        Dispatcher.UIThread.RunJobs();
        // The pickup page is one nothing reads, so its note shows; SettingsTests checks the same
        // flag on the view model.
        Assert.True(view.NotAvailableNote.IsEffectivelyVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void ChoosingFrenchChangesTheTextsAtOnceAndEnglishRestoresThem()
    {
        var start = Start();
        var window = new MainWindow(start);
        var autopilot = start.Settings.Find("autopilot");
        var lod = autopilot.Find("autopilot.lod");
        var then = autopilot.Find("autopilot.then");
        var announced = new List<string?>();
        // Records every property name the autopilot section raises, to prove a language switch
        // announces Title so bound views refresh.
        autopilot.PropertyChanged += (_, change) => announced.Add(change.PropertyName);
        var language = Setting(start, SettingsStart.LanguageKey);
        try
        {
            // The language is chosen here through SelectedChoice and set back below through the
            // Choice string; both paths switch it.
            language.SelectedChoice = language.Choices.Single(choice => choice.Value == UiText.French);
            Assert.True(UiText.IsFrench);
            Assert.Contains(nameof(SectionViewModel.Title), announced);
            Assert.Equal(("Pilote automatique", "Jouer la Terre de la Mort", "Manuel"), (autopilot.Title, lod.Label, then.SelectedChoice!.Text));
            Assert.Equal(("Mode du bot", "Entre les événements"), (start.Settings.Groups[0].Title, autopilot.Groups[0].Title));
            Assert.Equal("Nécessite l'offre plus.", start.Settings.Find("cheats").LockedReason);
            Assert.Equal("Paramètres", window.SettingsTab.Header);
            // The stored value stays "Manual" while the shown text reads "Manuel": only the
            // display text is translated.
            Assert.Equal("Manual", start.Values.Choice("autopilot.then"));
            // A text with none given reads as none, in French too.
            Assert.Null(UiText.T(null!));
            // F translates the format string before filling it: "Item {0}" with 7 gives "Objet 7".
            Assert.Equal("Objet 7", UiText.F("Item {0}", 7));

            language.Choice = UiText.English;
            Assert.Equal(("Auto-pilot", "Play the Land of Death", "Manual", "Settings"), (autopilot.Title, lod.Label, then.SelectedChoice!.Text, window.SettingsTab.Header));
            // A fresh start on the same profile path reads English back, showing the language
            // choice was saved.
            Assert.Equal(UiText.English, Start(start.Profile.Path).Values.Choice(SettingsStart.LanguageKey));
        }
        finally
        {
            // Restores English even when an assertion fails, so later tests see English texts.
            UiText.Use(UiText.English);
        }
    }

    [AvaloniaFact]
    public async Task FrenchReachesTheDashboardAndInventoriesTabsAtOnceAndEnglishRestoresThem()
    {
        await using var desk = new DashboardTests.Desk();
        var amber = await desk.OpenAsync(World.Load(Path.Combine(AppContext.BaseDirectory, "worlds", "first.json")));
        await desk.OpenAsync(World.Load(Path.Combine(AppContext.BaseDirectory, "worlds", "second.json")));
        var window = new MainWindow(desk.Settings, desk.Dashboard) { Height = 900 };
        window.Show();
        var inventories = desk.Dashboard.Inventories;
        // Using the first cell and asking Amber for Quest mode put status lines on screen; Until
        // waits for the locked-mode message so they are present before texts are collected.
        await inventories.ActAsync(inventories.Blocks[0].Cells[0], InventoryAct.Use);
        desk.Dashboard.SetBotMode(amber, "Quest");
        await DashboardTests.Until(() => desk.Dashboard.Status.EndsWith("Needs the plus plan.", StringComparison.Ordinal));
        string[] english = ["Inventories", "Worn", "Search all characters by name or number", "Characters: 2", "No game client is open.",
            "Amber: Use sent.", "Level", "map", "channel", "Attached", "Manual", "Amber: Quest does not start: Needs the plus plan."];
        // The texts of every tab, hidden ones among them.
        HashSet<string> Shown()
        {
            // Selects each tab in turn and runs the UI jobs so its controls are in the visual
            // tree, then gathers TextBlock texts, the texts of their inline runs and TextBox
            // watermarks, with null read as an empty string.
            HashSet<string> texts = [];
            foreach (var tab in window.Tabs.Items.Cast<TabItem>())
            {
                window.Tabs.SelectedItem = tab;
                Dispatcher.UIThread.RunJobs();
                foreach (var visual in window.GetVisualDescendants())
                    texts.UnionWith(visual switch
                    {
                        TextBlock block => [block.Text ?? "", .. block.Inlines?.OfType<Run>().Select(run => run.Text ?? "") ?? []],
                        TextBox box => [box.Watermark ?? ""],
                        _ => [],
                    });
            }
            return texts;
        }
        var language = Setting(desk.Settings, SettingsStart.LanguageKey);
        try
        {
            // An empty Except means every English text appears on some tab.
            Assert.Empty(english.Except(Shown()));
            language.Choice = UiText.French;
            var french = Shown();
            // An empty Intersect means no English text is left once French is chosen.
            Assert.Empty(english.Intersect(french));
            Assert.Contains("Amber : Quête ne démarre pas : Nécessite l'offre plus.", french);
            language.Choice = UiText.English;
            Assert.Empty(english.Except(Shown()));
        }
        finally
        {
            UiText.Use(UiText.English);
            window.Close();
        }
    }

    /// <summary>Sets the Combat page's rotation to Manual and waits for the tick boxes the window shows under the accounts.</summary>
    internal static async Task<List<CheckBox>> SkillBoxesAsync(MainWindow window, SettingsStart settings, params string[] labels)
    {
        // The settings tab is selected first so its page is part of the window's visual tree when
        // the boxes are collected.
        window.Tabs.SelectedItem = window.SettingsTab;
        settings.Open("combat");
        Setting(settings, "combat.rotation").Choice = "Manual";
        List<CheckBox> boxes = [];
        // Each pass runs the UI jobs and collects the visible boxes bound to a SkillChoice,
        // repeating until their labels equal the expected list in order; the boxes of the last
        // pass are returned.
        await DashboardTests.Until(() =>
        {
            Dispatcher.UIThread.RunJobs();
            boxes = [.. window.GetVisualDescendants().OfType<CheckBox>().Where(box => box.IsEffectivelyVisible && box.DataContext is SkillChoice)];
            return boxes.Select(box => box.Content as string).SequenceEqual(labels);
        });
        return boxes;
    }

    [AvaloniaFact]
    public async Task AManualRotationListsEachAccountsSkillsByNameAndATickedSkillIsStillTickedAfterARestart()
    {
        // Both folders get a unique name; the desk folder is shared by the two passes below, so
        // the second start reads what the first saved.
        var (game, folder) = (Path.Combine(Path.GetTempPath(), "solnorio-game-" + Guid.NewGuid().ToString("N")), Path.Combine(Path.GetTempPath(), "solnorio-desk-" + Guid.NewGuid().ToString("N")));
        GameDataMaker.Make(game);
        await using var worlds = new WorldPlatform();
        var amber = DashboardTests.Character("Amber", 1001);
        // Amber carries skills 200 and 201, which the game data made above names Tongue Lash and
        // Mud Splash.
        amber.Skills = JsonNode.Parse("""{"skills":[{"vnum":200,"castId":1,"range":4,"mpCost":0,"onCooldown":false,"targetMode":0,"targetSide":0,"zone":0},{"vnum":201,"castId":2,"range":4,"mpCost":0,"onCooldown":false,"targetMode":0,"targetSide":0,"zone":0}]}""");
        worlds.Serve(amber);
        // The first pass ticks the first box; the second starts a new desk on the same folder and
        // waits for that tick to come back.
        foreach (var restarted in new[] { false, true })
        {
            await using var desk = new DashboardTests.Desk(worlds: worlds, folder: folder, platform: new DashboardTests.UnloadingPlatform(worlds.Platform) { Game = game });
            var window = new MainWindow(desk.Settings, desk.Dashboard);
            window.Show();
            var boxes = await SkillBoxesAsync(window, desk.Settings, "Tongue Lash", "Mud Splash");
            Assert.Equal("Amber", Shown<TextBlock>(window, block => block.DataContext is GameClientProcess).Text);
            if (restarted)
                await DashboardTests.Until(() => boxes[0].IsChecked == true);
            else
                boxes[0].IsChecked = true;
            Assert.False(boxes[1].IsChecked);
            // In both passes only skill 200 reaches Amber's client as ticked.
            Assert.Equal([200], desk.Client("Amber").TickedSkills);
            window.Close();
        }
    }

    [AvaloniaFact]
    public void TheLicensingHostsLinesAndButtonsSitOnTheAccountsAndUpdatesPages()
    {
        // Licensing runs from a unique temp folder with an in-memory secret store, the free plan
        // and no timers, so nothing fires on its own during the test.
        using var licensing = new LicensingStart(Path.Combine(Path.GetTempPath(), "solnorio-lic-" + Guid.NewGuid().ToString("N")),
            new MemorySecretStore(), null, new HttpClient(), null, null, new SemVer(1, 0, 0), Plan.Free, () => true, () => false, startTimers: false);
        var start = new SettingsStart(licensing.Gate, new ProfileStore(ProfilePath()), licensing.Host);

        Assert.Equal(licensing.Host.StateText, Setting(start, "accounts.licence").TextValue);
        Assert.Equal("No update check yet.", Setting(start, "updates.status").TextValue);
        // Running the update check and the sign-in in this build changes the status texts read
        // below; RunJobs lets those changes land first.
        Setting(start, "updates.check").ActionCommand!.Execute(null);
        Setting(start, "accounts.signInNow").ActionCommand!.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Updates are not available in this build: no service keys are pinned.", Setting(start, "updates.status").TextValue);
        Assert.Equal("Sign-in is not available in this build: no service keys are pinned.", Setting(start, "accounts.signIn").TextValue);
        // The licensing host does not change the lock: the free plan still locks the cheats.
        Assert.Equal("Needs the plus plan.", start.Settings.Find("cheats").LockedReason);
    }
}
