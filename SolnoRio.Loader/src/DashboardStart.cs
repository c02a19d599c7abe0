using SolnoRio.Loader.Converters;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.Licensing;
using SolnoRio.Loader.Platform;

namespace SolnoRio.Loader;

/// <summary>
/// What the program starts for the dashboard: the dashboard over the game clients' platform, with
/// the settings' values, the plan's gate and the seats, the alerts to the webhook the settings name,
/// its files (the runtime checkpoint, the account choices, the events' and tasks' files, the portal
/// graph) in <paramref name="folder"/>, and the memory probe. A change of a cheat setting is applied
/// at once; the settings' rotation groups list the dashboard's clients.
/// </summary>
public sealed class DashboardStart
{
    public const string AlertWebhookKey = "tools.alertWebhook";

    public DashboardStart(IPlatformServices platform, SettingsStart settings, PlanGate gate, ISeatLeases? seats,
        HttpClient http, string folder, bool start = true)
    {
        Dashboard = new DashboardViewModel(platform, start)
        {
            PortalGraphPath = Path.Combine(folder, "portal-graph.json"),
        };
        var values = settings.Values;
        Alerts = new DiscordAlertSink(http, () => values.Text(AlertWebhookKey));
        Dashboard.Use(values, gate, seats, Alerts, new EventPack(Path.Combine(folder, "event-pack.json")),
            new BotGroupFile(Path.Combine(folder, "bot-groups.json")));
        Dashboard.UseCheckpointStore(new RuntimeCheckpointStore(Path.Combine(folder, "runtime-checkpoint.json")));
        Dashboard.UseChoiceStore(new AccountChoiceStore(Path.Combine(folder, "account-choices.json")));
        Dashboard.UseMemoryProbe(() => MemoryResidence.CommitPercent() is double percent ? (int)Math.Round(percent) : null);
        foreach (var section in settings.Sections)
        {
            foreach (var group in section.Groups.Where(group => group.HoldsTheRotation))
                group.Dashboard = Dashboard;
            foreach (var setting in section.AllSettings.Where(setting => setting.Key.StartsWith("cheats.", StringComparison.Ordinal)))
                setting.PropertyChanged += (_, _) => Dashboard.CheatSettingsChanged();
        }
        settings.Names = () => Dashboard.Names;
        // The inventories' icons come from the same game data, once the dashboard has read it.
        Dashboard.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(DashboardViewModel.Names)) ItemIconConverter.Names = Dashboard.Names;
        };
    }

    public DashboardViewModel Dashboard { get; }

    /// <summary>Whether no game client is attached, so an update may install.</summary>
    public bool Idle => Dashboard.Clients.All(client => client.AgentLink != AgentLink.Attached);

    public DiscordAlertSink Alerts { get; }

    /// <summary>The start of this build: the game clients of <see cref="LoaderOptions.GameProcess"/>, the dashboard's files in the profile's folder.</summary>
    public static DashboardStart ForThisBuild(SettingsStart settings, LicensingStart licensing)
        => new(new AgentPlatform(LoaderOptions.GameProcess), settings, licensing.Gate, licensing.Host.Seats, new HttpClient(),
            ProfileStore.DefaultFolder);
}
