using System.Reflection;
using System.Runtime.InteropServices;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.Licensing;
using SolnoRio.Stubs;

namespace SolnoRio.Loader;

/// <summary>
/// What the program starts for licensing, updates and error reports: the licensing host over the
/// build's own settings, plan and version, the gate the screens ask, and an error reporter where the
/// build names a report address. This build embeds no licensing or beta settings, so it runs
/// unconfigured on its own plan and sends no reports.
/// </summary>
public sealed class LicensingStart : IDisposable
{
    public LicensingStart(string folder, ISecretStore store, IUpdateApplier applier, HttpClient http,
        LicensingSettings? settings, BetaSettings? beta, SemVer running, Plan plan,
        Func<bool> idle, Func<bool> automatic, bool startTimers = true)
    {
        var architecture = RuntimeInformation.RuntimeIdentifier;
        var runtime = new LicenseRuntime(settings, http, store, TimeProvider.System);
        Host = new LicensingHost(runtime, settings is not null, new UpdateGate(), running, Path.Combine(folder, "updates"),
            applier, idle, automatic, () => settings?.Channel ?? "stable", startTimers, plan,
            new PackCache(Path.Combine(folder, "packs")),
            beta is null ? null! : new BetaUpdates(beta, http, architecture, plan, TimeProvider.System));
        Gate = new PlanGate(() => Host.Access, seatLimit: () => Host.SeatLimit);
        if (beta?.ReportUrl is { } reportUrl)
        {
            // Saved at once, so the install id and the salt stay the same from one start to the next.
            Directory.CreateDirectory(folder);
            var identityFile = Path.Combine(folder, "report-identity.json");
            Identity = ErrorReportIdentity.Load(identityFile);
            Identity.Save(identityFile);
            Reporter = new ErrorReporter(http, reportUrl, Identity, running.ToString(), PlanCatalog.PlanName(plan),
                architecture, () => Identity.Consent == true, () => Names(), Path.Combine(folder, "reports-pending.json"), startTimers);
            LoaderLog.ErrorLogged += Observe;
        }
    }

    /// <summary>The licensing host, with its state, sign-in, key and update texts.</summary>
    public LicensingHost Host { get; }

    /// <summary>The gate the dashboard and the settings ask which sections are locked.</summary>
    public PlanGate Gate { get; }

    /// <summary>The error reporter, where the build has a report address; null otherwise.</summary>
    public ErrorReporter? Reporter { get; }

    /// <summary>Whose consent the reporter asks; null without a reporter.</summary>
    public ErrorReportIdentity? Identity { get; }

    /// <summary>
    /// The character names the reports mask. Until the dashboard gives them, no message text is sent.
    /// </summary>
    public Func<IEnumerable<string>?> Names { get; set; } = () => null;

    /// <summary>
    /// The start of this build on this machine: its data folder, the secret store, the OS installer stand-in, the
    /// embedded settings; an update installs only while <paramref name="idle"/> says no game client is attached.
    /// </summary>
    public static LicensingStart ForThisBuild(ISecretStore store, Func<bool> idle)
    {
        var folder = LoaderLog.Directory;
        var architecture = RuntimeInformation.RuntimeIdentifier;
        var version = typeof(LicensingStart).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // No setting asks for automatic updates yet.
        return new LicensingStart(folder, store, new RecordingUpdateApplier(),
            new HttpClient(), LicensingConfig.Load(installedCopy: true, architecture), BetaConfig.Load(architecture),
            SemVer.TryParse(version, out var running) ? running : new SemVer(0, 0, 0), BuildPlan.Current,
            idle, automatic: () => false);
    }

    public void Dispose()
    {
        LoaderLog.ErrorLogged -= Observe;
        Reporter?.Dispose();
        Host.Dispose();
    }

    private void Observe(string eventName, Exception? error, object? fields) => Reporter?.Observe(eventName, error);
}
