namespace SolnoRio.Loader.Core;

/// <summary>
/// The loader's pages, one per section id the code names. A bot mode's page carries the mode's
/// name as its title, so a mode finds its page, and its lock, by name.
/// </summary>
public static class FeatureCatalog
{
    public static IReadOnlyList<FeatureSection> Sections { get; } =
    [
        new("combat", "Combat", FeatureCategory.BotMode),
        new("quest", "Quest", FeatureCategory.BotMode),
        new("raids", "Raids", FeatureCategory.BotMode),
        new("minigame", "Minigame", FeatureCategory.BotMode),
        new("events", "Events", FeatureCategory.BotMode),
        new("lod", "LoD", FeatureCategory.BotMode),
        new("arena", "Arena", FeatureCategory.BotMode),
        new("autopilot", "Auto-pilot", FeatureCategory.BotMode),
        new("activities", "Activities", FeatureCategory.BotMode),
        new("fishing", "Fishing", FeatureCategory.BotMode),
        new("pettraining", "Pet training", FeatureCategory.BotMode),
        new("upgrade", "Upgrade", FeatureCategory.BotMode),
        new("grouppts", "Group time-spaces", FeatureCategory.BotMode),
        new("miniland", "Miniland", FeatureCategory.BotMode),
        new("session", "Session", FeatureCategory.Automatic),
        new("pickup", "Pickup", FeatureCategory.Automatic),
        new("collect", "Collect", FeatureCategory.Automatic),
        new("items", "Items", FeatureCategory.Automatic),
        new("inventory", "Inventory", FeatureCategory.Automatic),
        new("multibox", "Multibox", FeatureCategory.Automatic),
        new("guard", "Guard", FeatureCategory.Security),
        new("cheats", "Cheats", FeatureCategory.Cheat),
        new("tools", "Tools", FeatureCategory.General),
        new("accounts", "Accounts", FeatureCategory.General),
        new("updates", "Updates", FeatureCategory.General),
        new("connection", "Connection", FeatureCategory.General),
        new("rejected", "Rejected", FeatureCategory.General),
    ];
}
