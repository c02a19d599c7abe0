namespace SolnoRio.Loader.Core;

/// <summary>
/// The loader's pages, one per section id the code names. A bot mode's page carries the mode's
/// name as its title, so a mode finds its page, and its lock, by name.
/// </summary>
/// <remarks>
/// The settings are those whose full key ("section.key") the code reads or names: the dashboard's
/// (autopilot, lod, events, cheats), the shortcuts and the language (qol), the profile's revised and
/// renamed keys (combat, pickup, security, automatic), and the licensing host's lines and buttons
/// (accounts, updates). A page whose settings no code reads yet is not Available, and says so.
/// </remarks>
public static class FeatureCatalog
{
    public static IReadOnlyList<FeatureSection> Sections { get; } =
    [
        new("combat", "Combat", FeatureCategory.BotMode)
        {
            Subtitle = "How the account fights, rests and revives.",
            Available = true,
            Groups =
            [
                new("Skills",
                [
                    Choice("rotation", "Skill rotation", "Manual lists the accounts under this setting, so each one's skills can be picked.",
                        "Automatic", "Automatic", "Manual"),
                    Text("priority", "Priority monsters", "Monster numbers attacked first, separated by commas. Type part of a name to add its number.",
                        NameTable.Monster),
                ]),
                new("Rest",
                [
                    Toggle("restWhenLow", "Rest when low", "Sit down when HP or MP is low.", true),
                    Number("restHp", "Rest below HP", "The HP under which the account rests.", 40, 0, 100, "%"),
                    Number("restMp", "Rest below MP", "The MP under which the account rests.", 30, 0, 100, "%"),
                    Number("restUntil", "Rest until", "The HP and MP the account rests back up to.", 90, 0, 100, "%"),
                ]),
                new("Revive and support",
                [
                    Toggle("autoRevive", "Revive", "Revive after a death.", true),
                    Number("reviveDelay", "Revive after", "The wait before reviving.", 10, 0, 300, "s"),
                    Toggle("petSupport", "Pet support", "Let the pet heal and buff the account."),
                    Toggle("healer", "Heal the group", "Heal the group's members when their HP is low."),
                    Number("healerHp", "Heal below HP", "The HP under which a member is healed.", 60, 0, 100, "%"),
                ]),
            ],
        },
        new("quest", "Quest", FeatureCategory.BotMode),
        new("raids", "Raids", FeatureCategory.BotMode),
        new("minigame", "Minigame", FeatureCategory.BotMode)
        {
            Subtitle = "The game a building's minigame mode plays.",
            Available = true,
            Groups =
            [
                new("Game",
                [
                    Choice("game", "Game", "The building's game.", "sawMill", "stoneQuarry", "sawMill", "shootingRange", "fishPond"),
                    Number("level", "Reward level", "The reward level taken.", 1, 1, 5),
                    Number("rounds", "Games", "How many games are played.", 1, 1, MinigameOptions.MaxRounds),
                    Number("playSeconds", "Play for", "How long each game is played.", MinigameOptions.DefaultPlaySeconds,
                        MinigameOptions.MinPlaySeconds, MinigameOptions.MaxPlaySeconds, "s"),
                    Number("stopScore", "Stop at score", "The score that ends a game early; 0 for none.", 0, 0, MinigameOptions.MaxStopScore),
                ]),
            ],
        },
        new("events", "Events", FeatureCategory.BotMode)
        {
            Subtitle = "The events the accounts take part in.",
            Available = true,
            Groups =
            [
                new("Invitations",
                [
                    Toggle("instantCombat", "Instant Combat", "Answer the Instant Combat's call."),
                    Toggle("instantCombatAsgobas", "Asgobas' Instant Combat", "Answer the call of the Instant Combat of the Asgobas event."),
                    Toggle("rainbowBattle", "Rainbow Battle", "Answer the Rainbow Battle's call."),
                    Toggle("sheepFarm", "Sheep farm", "Answer the sheep farm mini-raid's call."),
                ]),
                new("Instant Combat",
                [
                    Toggle("combatChannels", "Move to the Instant Combat channel",
                        "Before each Instant Combat, free accounts move to the channel the rotation names, and back after it."),
                ]),
            ],
        },
        new("lod", "LoD", FeatureCategory.BotMode)
        {
            Subtitle = "The Land of Death.",
            Available = true,
            Groups =
            [
                new("Gate",
                [
                    Number("gateNpc", "Gate NPC", "The number of the NPC that lets in to the Land of Death; the auto-pilot walks to its map first.",
                        EventModeOptions.LandOfDeathGate, 1, 99999),
                ]),
            ],
        },
        new("arena", "Arena", FeatureCategory.BotMode),
        new("autopilot", "Auto-pilot", FeatureCategory.BotMode)
        {
            Subtitle = "What an account does around the events and between them.",
            Available = true,
            Groups =
            [
                new("Between the events",
                [
                    Toggle("lod", "Play the Land of Death", "While it is open on the account's channel, from level 65.", true),
                    Choice("first", "First", "The activity played between the events.", "Combat", [.. Autopilot.Fillers]),
                    Choice("then", "Then", "The activity played once the first one has stopped.", "Manual", [.. Autopilot.Fillers]),
                ]),
            ],
        },
        new("activities", "Activities", FeatureCategory.BotMode),
        new("fishing", "Fishing", FeatureCategory.BotMode),
        new("pettraining", "Pet training", FeatureCategory.BotMode),
        new("upgrade", "Upgrade", FeatureCategory.BotMode),
        new("grouppts", "Group time-spaces", FeatureCategory.BotMode),
        new("miniland", "Miniland", FeatureCategory.BotMode),
        new("automatic", "Automatic actions", FeatureCategory.Automatic)
        {
            Subtitle = "What the accounts do on their own.",
            Available = true,
            Groups =
            [
                new("On the way",
                [
                    Toggle("group", "Join a group", "Form a group with the other accounts."),
                    Toggle("resistance", "Wear resistance gear", "Put on the gear that resists the map's monsters."),
                    Toggle("specialist", "Wear the specialist card", "Put the specialist card on when it is ready."),
                ]),
            ],
        },
        new("session", "Session", FeatureCategory.Automatic),
        new("pickup", "Pickup", FeatureCategory.Automatic)
        {
            Subtitle = "What the accounts pick up.",
            Groups =
            [
                new("Pickup",
                [
                    Toggle("neutral", "Neutral items", "Also pick up the items dropped for nobody."),
                    Number("radius", "Radius", "How far an item may lie.", 5, 1, 30, "cells"),
                ]),
            ],
        },
        new("collect", "Collect", FeatureCategory.Automatic),
        new("items", "Items", FeatureCategory.Automatic),
        new("inventory", "Inventory", FeatureCategory.Automatic),
        new("multibox", "Multibox", FeatureCategory.Automatic),
        new("guard", "Guard", FeatureCategory.Security),
        new("security", "Security", FeatureCategory.Security)
        {
            Subtitle = "What an account does when something goes wrong.",
            Groups =
            [
                new("Death",
                [
                    Choice("onDeath", "On death", "What the account does after it died.",
                        "Stop the bot", "Revive", "Stop the bot", "Close the game"),
                ]),
            ],
        },
        new("cheats", "Cheats", FeatureCategory.Cheat)
        {
            Subtitle = "Changes the agent makes inside the game client.",
            Available = true,
            Groups =
            [
                new("Game",
                [
                    Toggle("talkFromFar", "Talk from far", "Talk to an NPC from anywhere on the map."),
                    Toggle("noMouseClickInverting", "No click inversion", "Clicks are never inverted."),
                    Toggle("minimapEntities", "Entities on the minimap", "Show monsters and players on the minimap."),
                    Toggle("fullMinimap", "Full minimap", "Show the whole map on the minimap."),
                    Toggle("seeInvisible", "See invisible", "Show invisible players and monsters."),
                    Toggle("spyAct4", "Spy Act 4", "Show the other faction in Act 4."),
                    Toggle("tacticalMode", "Tactical mode", "The tactical view."),
                    Toggle("zoomHack", "Zoom out further", "Zoom the camera out past the game's limit."),
                ]),
                new("Fight",
                [
                    Toggle("attackSpeed", "Attack speed", "Attack faster."),
                    Toggle("noStun", "No stun", "Keep acting while stunned."),
                    Toggle("hitAndRun", "Hit and run", "Move between two hits."),
                    Toggle("rangeHack", "Longer range", "Hit from further away."),
                    Toggle("pickUpRange", "Pick-up range", "Pick up items from further away."),
                    Toggle("shortBar", "Short cast bar", "Shorten the cast bar to the time below."),
                    Number("shortBarMs", "Cast bar", "How long the short cast bar lasts.", 500, 100, 5000, "ms"),
                    Toggle("speedHack", "Speed", "Walk at the speed below."),
                    Text("speed", "Walking speed", "The speed to walk at; empty keeps the game's."),
                ]),
            ],
        },
        new("qol", "Quality of life", FeatureCategory.General)
        {
            Subtitle = "The window's language and the global shortcuts.",
            Available = true,
            Groups =
            [
                new("Window",
                [
                    Choice("language", "Language", "Automatic follows the language of the system.",
                        UiText.Automatic, UiText.Automatic, UiText.English, UiText.French),
                ]),
                new("Shortcuts",
                [
                    Text("shortcutBotMode", "Bot mode", "A modifier and a key, like Ctrl+Alt+F1; empty for none."),
                    Text("shortcutEco", "Eco mode", "A modifier and a key, like Ctrl+Alt+F2; empty for none."),
                    Text("shortcutShow", "Show the account", "A modifier and a key, like Ctrl+Alt+F3; empty for none."),
                ]),
            ],
        },
        new("tools", "Tools", FeatureCategory.General)
        {
            Subtitle = "Where the loader's alerts go.",
            Available = true,
            Groups =
            [
                new("Alerts",
                [
                    Text("alertWebhook", "Alert webhook", "The Discord webhook a failed channel move or low memory is posted to; empty for none."),
                ]),
                new("Reminders",
                [
                    Text("reminders", "Event reminders", "Times and names, such as 20:00 rainbow, 21:30 mini raid."),
                    Number("reminderLead", "Reminder lead", "How long before an event's time its reminder comes.", 5, 0, EventReminders.MaxLeadMinutes, "min"),
                ]),
            ],
        },
        new("accounts", "Accounts", FeatureCategory.General)
        {
            Subtitle = "Your licence: sign-in and keys.",
            Available = true,
            Groups =
            [
                new("Game account",
                [
                    Text("gameEmail", "E-mail", "The e-mail the game account signs in with."),
                    new("gamePassword", "Password", SettingKind.Secret) { Description = "Typed for one sign-in; kept only when remembered." },
                    Toggle("gameRemember", "Remember the password", "Keeps the password in the secret store, so the loader can sign in again by itself."),
                    Button("gameSignIn", "Sign in to the game account"),
                    Button("gameSignOut", "Sign out of the game account"),
                    Shown("gameAccounts", "Game accounts"),
                ]),
                new("Licence",
                [
                    Shown("licence", "Licence"),
                    Shown("signIn", "Sign-in"),
                    Button("signInNow", "Sign in"),
                    Button("signOut", "Sign out"),
                ]),
                new("Key",
                [
                    new("key", "Key", SettingKind.Secret) { Description = "A licence key to redeem." },
                    Button("redeem", "Redeem the key"),
                    Shown("keyStatus", "Key status"),
                ]),
            ],
        },
        new("updates", "Updates", FeatureCategory.General)
        {
            Subtitle = "New versions of the loader.",
            Available = true,
            Groups =
            [
                new("Updates",
                [
                    Shown("status", "Status"),
                    Button("check", "Check for updates"),
                    Button("install", "Install the update"),
                ]),
            ],
        },
        new("connection", "Connection", FeatureCategory.General),
        new("rejected", "Rejected", FeatureCategory.General),
    ];

    static FeatureSetting Toggle(string key, string label, string description, bool on = false)
        => new(key, label, SettingKind.Toggle) { Description = description, DefaultBool = on };

    static FeatureSetting Number(string key, string label, string description, int value, int minimum, int maximum, string unit = "")
        => new(key, label, SettingKind.Number)
        {
            Description = description, DefaultNumber = value, Minimum = minimum, Maximum = maximum, Unit = unit,
        };

    static FeatureSetting Choice(string key, string label, string description, string chosen, params string[] options)
        => new(key, label, SettingKind.Choice) { Description = description, DefaultChoice = chosen, Options = options };

    static FeatureSetting Text(string key, string label, string description, NameTable names = NameTable.None)
        => new(key, label, SettingKind.Text) { Description = description, Names = names };

    static FeatureSetting Shown(string key, string label) => new(key, label, SettingKind.ReadOnly);

    static FeatureSetting Button(string key, string label) => new(key, label, SettingKind.Action);
}
