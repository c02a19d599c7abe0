/*
 * Checks the settings core without a window: the catalogue of sections, how the profile file is
 * loaded and saved, plan locks, the game-name search for number lists, and shortcut chords. The
 * internal helpers at the top are shared with SettingsScreenTests. Each Start builds settings on
 * the free-plan gate with a profile in a fresh temp folder unless a path is given, so tests share
 * no saved values, and Setting reaches a setting by its full key through the section named before
 * the first dot.
 */
using System.Text.Json;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.GameData;
using SolnoRio.Loader.Core.Licensing;
using SolnoRio.Loader.Stubs;
using Xunit;

namespace SolnoRio.Loader.Tests;

/// <summary>The settings as the program starts them: the catalogue's pages, the profile, the locks, the name search and the shortcuts.</summary>
public class SettingsTests
{
    /// <summary>The gate of the build's own plan, free.</summary>
    internal static PlanGate FreeGate() => new(() => new EffectiveAccess(Plan.Free, PlanCatalog.Embedded.CapabilitiesOf(Plan.Free), false));

    /// <summary>
    /// A new GUID folder for each call; neither the folder nor the file exists until something is
    /// saved.
    /// </summary>
    internal static string ProfilePath() => Path.Combine(Path.GetTempPath(), "solnorio-profile-" + Guid.NewGuid().ToString("N"), "ui-profile.json");

    /// <summary>
    /// Passing the same path to two Start calls is how the tests check what a restart reads back.
    /// </summary>
    internal static SettingsStart Start(string? profile = null) => new(FreeGate(), new ProfileStore(profile ?? ProfilePath()));

    /// <summary>
    /// "cheats.speed" finds section "cheats", then the setting by its full key; a key without a dot
    /// makes IndexOf return -1 and the range throws.
    /// </summary>
    internal static SettingViewModel Setting(SettingsStart start, string key) => start.Settings.Find(key[..key.IndexOf('.')]).Find(key);

    static void WriteProfile(string path, string json)
    {
        // The folder from ProfilePath does not exist yet, so it is created before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
    }

    [Fact]
    public void BrowsingListsTheHeadingsAndPagesEditsEachKindAndShowsLocksAndUnreadPages()
    {
        var start = Start();
        var settings = start.Settings;
        var values = start.Values;

        Assert.Equal(["Bot Mode", "Automatic", "Security", "Cheat", "General"], settings.Groups.Select(heading => heading.Title));
        Assert.Contains("Auto-pilot", settings.Groups[0].Children.Select(page => page.Title));
        // The program starts on the combat page.
        Assert.Equal("combat", settings.SelectedCategory.Id);

        // Each kind is edited through its own typed property, and each edit reads back through the
        // matching Values method.
        Setting(start, "autopilot.lod").BoolValue = false;
        var first = Setting(start, "autopilot.first");
        first.SelectedChoice = first.Choices.Single(choice => choice.Value == "Quest");
        Setting(start, "lod.gateNpc").NumberValue = 500;
        Setting(start, "cheats.speed").TextValue = "12";
        Assert.False(values.Toggle("autopilot.lod"));
        Assert.Equal("Quest", values.Choice("autopilot.first"));
        Assert.Equal(500, values.Number("lod.gateNpc"));
        Assert.Equal("12", values.Text("cheats.speed"));

        // The free plan locks the cheats, and says which plan opens them; the auto-pilot is open.
        start.Open("Cheats");
        // Open was given the title "Cheats" and landed on the page whose id is "cheats".
        Assert.Equal("cheats", settings.SelectedCategory.Id);
        Assert.Equal(FeatureCategory.Cheat, settings.SelectedGroup.Category);
        Assert.True(settings.SelectedCategory.IsLocked);
        Assert.Equal("Needs the plus plan.", settings.SelectedCategory.LockedReason);
        Assert.False(settings.Find("autopilot").IsLocked);

        // A page nothing reads yet says so; one the dashboard reads does not.
        Assert.True(settings.Find("pickup").IsNotAvailable);
        Assert.Equal("Not available yet: the settings of this page do nothing for now.", settings.Find("pickup").NotAvailableNote);
        Assert.False(settings.Find("autopilot").IsNotAvailable);
    }

    [Fact]
    public void SettingsAreSavedAndComeBackARenamedKeyIsCarriedOverAndAForeignProfileIsRefused()
    {
        var path = ProfilePath();
        var start = Start(path);
        Setting(start, "autopilot.lod").BoolValue = false;
        Setting(start, "cheats.shortBarMs").NumberValue = 800;
        Setting(start, "autopilot.then").Choice = "Raids";

        // A new start on the same path reads the edits back, so each edit was saved when it was
        // made.
        var next = Start(path).Values;
        Assert.False(next.Toggle("autopilot.lod"));
        Assert.Equal(800, next.Number("cheats.shortBarMs"));
        Assert.Equal("Raids", next.Choice("autopilot.then"));

        // A profile at revision 6 that still uses the old keys combat.autoGroup and
        // resistance.auto is read under the new keys automatic.group and automatic.resistance.
        WriteProfile(path, """{"schemaVersion":"solnorio.ui-profile/v1","defaultsRevision":6,"values":{"combat.autoGroup":true,"resistance.auto":true}}""");
        var renamed = Start(path).Values;
        Assert.True(renamed.Toggle("automatic.group"));
        Assert.True(renamed.Toggle("automatic.resistance"));

        // A profile of an unknown schema is refused as a whole: the default true comes back,
        // Notice explains why, and a log line records the file's path.
        WriteProfile(path, """{"schemaVersion":"other/v2","values":{"autopilot.lod":false}}""");
        var refused = Start(path);
        Assert.True(refused.Values.Toggle("autopilot.lod"));
        Assert.StartsWith("Your saved settings could not be read (Unsupported profile schema", refused.Notice);
        Assert.Contains(TestSetup.LogLines("settings.profile"), line => line.GetProperty("fields").GetProperty("Path").GetString() == path);
    }

    [Fact]
    public void TypingPartOfANameListsNameAndNumberAndPickingOneAppendsIt()
    {
        var folder = Path.Combine(Path.GetTempPath(), "solnorio-game-" + Guid.NewGuid().ToString("N"));
        GameDataMaker.Make(folder);
        var names = GameNames.Load(folder);
        var start = Start();
        // Names supplies the tables the search reads.
        start.Names = () => names;
        var priority = Setting(start, "combat.priority");
        Assert.True(priority.HasNameSearch);

        priority.NameSearch = "toad";
        var match = Assert.Single(priority.NameMatches);
        Assert.Equal("Meadow Toad (100)", match.Label);
        // Picking a match writes its number, clears the search and hides the list.
        match.Command.Execute(null);
        Assert.Equal("100", priority.TextValue);
        Assert.Equal("", priority.NameSearch);
        Assert.False(priority.HasNameMatches);

        priority.NameSearch = "mine bat";
        Assert.Equal(["Mine Bat (101)", "Mine Bat King (102)"], priority.NameMatches.Select(found => found.Label));
        // A second pick is appended after a comma and a space, "100" and 102 giving "100, 102";
        // the hint then names both in that order.
        priority.NameMatches[1].Command.Execute(null);
        Assert.Equal("100, 102", start.Values.Text("combat.priority"));
        Assert.Equal("Meadow Toad, Mine Bat King", priority.NameHint);
    }

    [Fact]
    public void ShortcutsReadAChordAndListABadOneAndADuplicateAsProblems()
    {
        var start = Start();
        Setting(start, "qol.shortcutBotMode").TextValue = "Ctrl+Alt+F1";
        var chord = Assert.Single(start.Shortcuts.Shortcuts);
        // The chord reads as both modifiers with virtual key 0x70 for F1.
        Assert.Equal((ShortcutAction.BotMode, ShortcutModifiers.Ctrl | ShortcutModifiers.Alt, 0x70), (chord.Action, chord.Modifiers, chord.VirtualKey));
        Assert.Empty(start.Shortcuts.Problems);

        // "alt+control+f1" is the same chord in another case and order, so it counts as a
        // duplicate; "Shift+A" is refused as no shortcut.
        Setting(start, "qol.shortcutEco").TextValue = "alt+control+f1";
        Setting(start, "qol.shortcutShow").TextValue = "Shift+A";
        Assert.Single(start.Shortcuts.Shortcuts);
        Assert.Equal(["Eco mode: 'alt+control+f1' is already used by another shortcut.",
            "Show the account: 'Shift+A' is not a shortcut. Use a modifier and a key, like Ctrl+Alt+F1."], start.Shortcuts.Problems);
        // Notice holds the problems joined by line breaks.
        Assert.Equal(string.Join(Environment.NewLine, start.Shortcuts.Problems), start.Notice);
    }

    [Fact]
    public void TheCatalogueHoldsEveryKeyTheCodeReadsWithItsKindAndAFrenchTextForEveryText()
    {
        // Flattens every section's settings into one dictionary keyed "sectionId.key";
        // ToDictionary throws on a repeated full key, so two settings sharing one also fail the
        // test.
        var settings = FeatureCatalog.Sections.SelectMany(section => section.Groups.SelectMany(group => group.Settings)
            .Select(setting => (Key: section.Id + "." + setting.Key, setting))).ToDictionary(pair => pair.Key, pair => pair.setting);
        var read = new Dictionary<string, SettingKind>
        {
            ["autopilot.lod"] = SettingKind.Toggle, ["autopilot.first"] = SettingKind.Choice, ["autopilot.then"] = SettingKind.Choice,
            ["lod.gateNpc"] = SettingKind.Number, ["events.combatChannels"] = SettingKind.Toggle, ["cheats.shortBarMs"] = SettingKind.Number,
            ["cheats.speed"] = SettingKind.Text, ["qol.shortcutBotMode"] = SettingKind.Text, ["qol.shortcutEco"] = SettingKind.Text,
            ["qol.shortcutShow"] = SettingKind.Text, ["qol.language"] = SettingKind.Choice, ["combat.rotation"] = SettingKind.Choice,
            ["automatic.group"] = SettingKind.Toggle, ["automatic.resistance"] = SettingKind.Toggle,
        };
        // Every cheat tweak named here is read as a toggle.
        foreach (var tweak in new[] { "talkFromFar", "noMouseClickInverting", "minimapEntities", "attackSpeed", "noStun", "seeInvisible", "spyAct4",
                     "hitAndRun", "tacticalMode", "fullMinimap", "pickUpRange", "rangeHack", "shortBar", "speedHack", "zoomHack" })
            read["cheats." + tweak] = SettingKind.Toggle;
        Assert.All(read, pair => Assert.Equal(pair.Value, settings[pair.Key].Kind));
        Assert.Equal(Autopilot.Fillers, settings["autopilot.first"].Options);
        Assert.Equal([UiText.Automatic, UiText.English, UiText.French], settings["qol.language"].Options);
        Assert.Contains("Manual", settings["combat.rotation"].Options!);
        Assert.Equal((100, 5000), (settings["cheats.shortBarMs"].Minimum, settings["cheats.shortBarMs"].Maximum));
        Assert.Equal(EventModeOptions.LandOfDeathGate, settings["lod.gateNpc"].DefaultNumber);
        // Each number's default lies within its own range, and each choice's default is one of its
        // options.
        Assert.All(settings.Values.Where(setting => setting.Kind == SettingKind.Number),
            setting => Assert.InRange(setting.DefaultNumber, setting.Minimum, setting.Maximum));
        Assert.All(settings.Values.Where(setting => setting.Kind == SettingKind.Choice), setting => Assert.Contains(setting.DefaultChoice, setting.Options!));

        // Every section the gate names is a page, and a mode finds its page by its title.
        Assert.All(new[] { "quest", "events", "minigame", "fishing", "pettraining", "upgrade", "lod", "autopilot", "grouppts", "miniland",
            "raids", "multibox", "arena", "cheats" }, id => Assert.Single(FeatureCatalog.Sections, section => section.Id == id));
        // A mode finds its page by title: Raids needs the pro plan, while Auto-pilot is open on
        // the free plan.
        Assert.Equal("Needs the pro plan.", FreeGate().LockedReasonForMode("Raids"));
        Assert.Null(FreeGate().LockedReasonForMode("Auto-pilot"));
        // Only these sections, in this order, are marked available.
        Assert.Equal(["combat", "minigame", "events", "lod", "autopilot", "automatic", "cheats", "qol", "tools", "accounts", "updates"],
            FeatureCatalog.Sections.Where(section => section.Available).Select(section => section.Id));

        // Gathers every title, subtitle, group title, label, description, unit and option; empty
        // texts and the unit symbols %, s and ms are left out, and every other text needs a French
        // entry.
        var texts = FeatureCatalog.Sections.SelectMany(section => new[] { section.Title, section.Subtitle }
            .Concat(section.Groups.Select(group => group.Title))
            .Concat(section.Groups.SelectMany(group => group.Settings).SelectMany(setting =>
                new[] { setting.Label, setting.Description, setting.Unit }.Concat(setting.Options ?? []))))
            .Where(text => text.Length > 0 && text != "%" && text != "s" && text != "ms").Distinct();
        Assert.Empty(texts.Where(text => !UiText.FrenchTexts.ContainsKey(text)));
    }

    [Fact]
    public void AProfileValueThatDoesNotFitIsIgnoredAndOnlyWhatThePersonEditsIsSaved()
    {
        var start = Start();
        var number = Setting(start, "cheats.shortBarMs");
        // A fraction, a value far out of range and a number given as a string are each refused, so
        // the default 500 stays.
        number.SetValue(JsonDocument.Parse("12.5").RootElement);
        number.SetValue(JsonDocument.Parse("1e12").RootElement);
        number.SetValue(JsonDocument.Parse("\"900\"").RootElement);
        Assert.Equal(500, number.NumberValue);
        var toggle = Setting(start, "autopilot.lod");
        // 0 is not a JSON boolean, so the toggle keeps its default true; "Fishing" is not among
        // the options, so the choice stays Combat.
        toggle.SetValue(JsonDocument.Parse("0").RootElement);
        Assert.True(toggle.BoolValue);
        var choice = Setting(start, "autopilot.first");
        choice.SetValue(JsonDocument.Parse("\"Fishing\"").RootElement);
        Assert.Equal("Combat", choice.Choice);

        Setting(start, "accounts.key").TextValue = "SECRET-KEY";
        number.NumberValue = 1234;
        // The file is read right after the edits, since each edit saves at once.
        var saved = File.ReadAllText(start.Profile.Path);
        using var profile = JsonDocument.Parse(saved);
        Assert.Equal(6, profile.RootElement.GetProperty("defaultsRevision").GetInt32());
        var keys = profile.RootElement.GetProperty("values").EnumerateObject().Select(item => item.Name).ToList();
        Assert.Equal(1234, profile.RootElement.GetProperty("values").GetProperty("cheats.shortBarMs").GetInt32());
        // The typed key text is not written, and the licence line, the key field and the update
        // button have no entry in values.
        Assert.DoesNotContain("SECRET-KEY", saved);
        Assert.DoesNotContain("accounts.licence", keys);
        Assert.DoesNotContain("accounts.key", keys);
        Assert.DoesNotContain("updates.check", keys);
    }

    [Fact]
    public void AnOlderProfileLosesTheRevisedDefaultsANewKeyWinsOverItsOldNameAndAnUnreadableOneIsRefused()
    {
        var path = ProfilePath();
        string Profile(string revision) => "{\"schemaVersion\":\"solnorio.ui-profile/v1\"" + revision
            + ",\"values\":{\"combat.rotation\":\"Manual\",\"autopilot.lod\":false,\"combat.autoGroup\":true,\"automatic.group\":false}}";
        var store = new ProfileStore(path);
        // Only an exact integer revision of 6 keeps combat.rotation; 5, 6.5 or no revision drops
        // it, while the other values are kept in every case.
        foreach (var (revision, kept) in new[] { (",\"defaultsRevision\":6", true), (",\"defaultsRevision\":5", false), (",\"defaultsRevision\":6.5", false), ("", false) })
        {
            WriteProfile(path, Profile(revision));
            var values = store.Load();
            Assert.Equal(kept, values.ContainsKey("combat.rotation"));
            Assert.False(values["autopilot.lod"].GetBoolean());
            // automatic.group is false even though its old name combat.autoGroup says true: the
            // new key wins.
            Assert.False(values["automatic.group"].GetBoolean());
        }

        WriteProfile(path, "{ not json");
        // Text that is not JSON makes Load throw InvalidDataException, while a profile that was
        // never written loads as empty.
        Assert.Throws<InvalidDataException>(() => store.Load());
        Assert.Empty(new ProfileStore(ProfilePath()).Load());
    }

    [Fact]
    public void SelectionKeepsHeadingPageAndSectionInStepAndFindUsesFullKeys()
    {
        var settings = Start().Settings;
        var announced = new List<string?>();
        settings.PropertyChanged += (_, change) => announced.Add(change.PropertyName);

        // Find matched "QOL" to the qol section, and choosing it moves the heading and the page
        // with it.
        settings.SelectedCategory = settings.Find("QOL");
        Assert.Equal(FeatureCategory.General, settings.SelectedGroup.Category);
        Assert.Same(settings.Find("qol"), settings.SelectedPage.Section);
        Assert.True(settings.HasMultiplePages);

        announced.Clear();
        // Clearing the heading empties the page list and announces HasMultiplePages so the view
        // can hide its page picker.
        settings.SelectedGroup = null;
        Assert.Empty(settings.GroupPages);
        Assert.False(settings.HasMultiplePages);
        Assert.Contains(nameof(SettingsViewModel.HasMultiplePages), announced);

        var combat = settings.Find("combat");
        // A section's Find needs the full key: the bare "rotation" finds nothing.
        Assert.NotNull(combat.Find("combat.rotation"));
        Assert.Null(combat.Find("rotation"));

    }

    [Fact]
    public void ChordsNeedAModifierAndAKnownKeyAndUnknownKeysReadAsNothing()
    {
        // Letters and digits read as their upper-case character, 'g' giving 'G'; "Control" is read
        // as Ctrl.
        foreach (var (text, modifiers, key) in new[] { ("Shift+F5", ShortcutModifiers.Shift, 0x74), ("Alt+g", ShortcutModifiers.Alt, 'G'),
                     ("Control+Shift+F12", ShortcutModifiers.Ctrl | ShortcutModifiers.Shift, 0x7B), ("Ctrl+7", ShortcutModifiers.Ctrl, '7') })
        {
            Assert.True(ShortcutTable.TryParse(text, out var readModifiers, out var readKey), text);
            Assert.Equal((modifiers, key), (readModifiers, readKey));
        }
        // Each of these is refused: Shift with a letter, no modifier, an empty or repeated part, a
        // function key outside F1 to F12, and an unknown modifier or key.
        Assert.All(new[] { "Shift+A", "F1", "Ctrl++A", "Ctrl+Ctrl+A", "Ctrl+F25", "Ctrl+F0", "Win+A", "Ctrl+Home" },
            text => Assert.False(ShortcutTable.TryParse(text, out _, out _), text));

        var values = Start().Values;
        // Unknown keys read as nothing: empty text or choice, 0 and false.
        Assert.Equal(("", "", 0, false), (values.Text("qol.nothing"), values.Choice("nothing"), values.Number("x.y"), values.Toggle("z")));
        // The show shortcut starts empty.
        Assert.Equal("", values.Text("qol.shortcutShow"));
    }

    [Fact]
    public void NumberListsNameTheirNumbersFromEachTableAndAppendAtTheEnd()
    {
        var folder = Path.Combine(Path.GetTempPath(), "solnorio-game-" + Guid.NewGuid().ToString("N"));
        GameDataMaker.Make(folder);
        var names = GameNames.Load(folder);
        // Commas, spaces and semicolons all separate numbers; "x" and 999, which has no name, are
        // left out of the hint.
        Assert.Equal("Meadow Toad, Village Elder", NumberListHint.Describe("100,x 300; 999", NameTable.Monster, names));
        Assert.Equal("Green Meadow", NumberListHint.Describe("2", NameTable.Map, names));
        Assert.Equal("Tongue Lash, Mud Splash", NumberListHint.Describe("200 201", NameTable.Skill, names));
        Assert.Equal("Wooden Sword", NumberListHint.Describe("1", NameTable.Item, names));
        Assert.Equal("", NumberListHint.Describe("1", NameTable.None, names));
        // Append adds ", " only after a number: "" with 7 gives "7", and "7" or "7, " with 9 both
        // give "7, 9".
        Assert.Equal(("7", "7, 9", "7, 9"), (NumberListHint.Append("", 7), NumberListHint.Append("7", 9), NumberListHint.Append("7, ", 9)));

        // The search reads the setting's own table: maps for a map list, items for anything else named.
        foreach (var (table, query, label) in new[] { (NameTable.Map, "meadow", "Green Meadow (2)"), (NameTable.Skill, "tongue", "Tongue Lash (200)"),
                     (NameTable.Item, "herb", "Healing Herb (4)") })
        {
            // A setting built directly with a table; UseNames gives it the loaded names before the
            // search is typed.
            var setting = new SettingViewModel("x.list", new FeatureSetting("list", "List", SettingKind.Text) { Names = table });
            setting.UseNames(() => names);
            setting.NameSearch = query;
            Assert.Equal(label, Assert.Single(setting.NameMatches).Label);
        }
    }
}
