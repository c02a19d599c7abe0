/*
 * Connects the loader window to the licensing runtime. It turns sign-in, key redemption, account
 * deletion, entitlement state and the update check, download and install into user-facing status
 * strings, and raises Changed after each one. A configured build refreshes the entitlement and
 * syncs capability packs at start and on each timer tick. A beta host exists only when the build
 * is not configured; it skips the licence server and polls the beta feed every 10 minutes instead
 * of every 6 hours. Updates go from CheckAsync through DownloadAsync, which fills _offer and
 * _downloaded, and then InstallCore hands the file to the applier. _busy keeps a check and an
 * install from overlapping, and _installStarted stops all later ticks.
 */
using System.Globalization;

namespace SolnoRio.Loader.Core.Licensing;

// The licensing and update face of the loader window: sign in, entitlement state, update check and install.
// Every text it produces is user-facing and honest about failures (a failed step shows its error, never a
// silent "no updates"); the loader shell decides what "idle" and "automatic" mean.
public sealed class LicensingHost : IDisposable
{
    private readonly LicenseRuntime _runtime;
    private readonly UpdateGate _gate;
    private readonly SemVer _running;
    private readonly string _staging;
    private readonly IUpdateApplier _applier;
    private readonly Func<bool> _idle;
    private readonly Func<bool> _automatic;
    private readonly Func<string> _channel;
    private readonly bool _configured;
    private readonly Plan _buildPlan;
    private readonly PackCache _packs;
    private readonly Timer _timer;
    private readonly SeatLeaseKeeper _seats;
    private readonly BetaUpdates _beta;
    /// <summary>
    /// One-slot gate. CheckAsync waits for it, while InstallCore only tries it and gives up, so an
    /// install is never validated against a staging file that a check is still replacing.
    /// </summary>
    private readonly SemaphoreSlim _busy = new(1, 1);
    private static readonly TimeSpan Tick = TimeSpan.FromHours(6);
    private static readonly TimeSpan BetaTick = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Last offer from a check, with its Kind possibly raised to Available. Sign-out and account
    /// deletion null it, and DownloadAsync reads that to discard a finished file.
    /// </summary>
    private UpdateOffer _offer;
    private string _downloaded;
    /// <summary>
    /// Volatile because InstallCore sets it while timer-thread ticks read it.
    /// </summary>
    private volatile bool _installStarted;
    // Filled by Refresh from the entitlement state
    public string PlanText { get; private set; } = string.Empty;
    private string _updateText = UiText.T("No update check yet.");
    private string _signInText = string.Empty;
    private string _accountText = string.Empty;
    private string _keyText = string.Empty;

    public event Action Changed;
    public event Action InstallStarted;

    public LicensingHost(
        LicenseRuntime runtime,
        bool configured,
        UpdateGate gate,
        SemVer running,
        string stagingDirectory,
        IUpdateApplier applier,
        Func<bool> idle,
        Func<bool> automatic,
        Func<string> channel,
        bool startTimer = true,
        Plan? buildPlan = null,
        PackCache packs = null,
        BetaUpdates beta = null)
    {
        // Optional; without a pack cache, SyncPacksAsync does nothing and sign-out or deletion
        // leave no pack files to remove.
        _packs = packs;
        // A beta never overrides the configured service
        _beta = configured ? null : beta;
        // Ceiling for everything this build may do; it defaults to the plan compiled into the
        // build.
        _buildPlan = buildPlan ?? BuildPlan.Current;
        _runtime = runtime;
        _configured = configured;
        _gate = gate;
        _running = running;
        _staging = stagingDirectory;
        _applier = applier;
        _idle = idle;
        _automatic = automatic;
        _channel = channel;
        // Runtime changes re-run Refresh; Dispose removes this handler again.
        _runtime.Changed += OnRuntimeChanged;
        // Seat leases only where the service is configured
        _seats = configured ? new SeatLeaseKeeper(runtime, runtime.SeatInstallSecret(), null, startTimer) : null;
        if (startTimer)
        {
            if (configured || _beta is not null)
                _timer = new Timer(_ => _ = TickAsync(CancellationToken.None), null, TimeSpan.FromSeconds(5), _beta is null ? Tick : BetaTick);
        }
        // Runs last, once every field is set, so PlanText and the account line are filled before
        // the window reads them.
        Refresh();
    }

    public bool IsBeta => _beta is not null;

    public string StateText => _accountText;
    public string SignInText => _signInText;
    public string UpdateText => _updateText;
    public string KeyText => _keyText;
    public bool UpdateReady => _downloaded is not null;
    public LicenseRuntime Runtime => _runtime;
    public ISeatLeases Seats => _seats;
    /// <summary>
    /// Unconfigured builds have no seat keeper, so releasing seats completes at once.
    /// </summary>
    public Task ReleaseSeatsAsync(TimeSpan wait) => _seats?.ReleaseAllAsync(wait) ?? Task.CompletedTask;

    // What this build may do: the effective signed plan, further limited by the build's controlled ceiling
    // (the ceiling holds even when the service answers for a higher plan)
    public EffectiveAccess Access => _configured
        ? BuildPlan.Limit(_runtime.Access, _buildPlan)
        : new EffectiveAccess(_buildPlan, PlanCatalog.Embedded.CapabilitiesOf(_buildPlan), false);

    // The seat cap to show; null when the build is not configured
    public int? SeatLimit => _configured ? Access.Seats : null;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The cached entitlement is loaded before the network refresh so the last known state can
        // show even if the refresh is slow. StartAsync catches nothing; a failing refresh reaches
        // the caller.
        _runtime.LoadCached();
        // Runs before any check can stage a new file, so only leftovers are deleted.
        PruneStaging();
        if (_configured)
        {
            await _runtime.RefreshAsync(cancellationToken).ConfigureAwait(false);
            await SyncPacksAsync(cancellationToken).ConfigureAwait(false);
        }
        Refresh();
    }

    // Download every known capability pack the account is entitled to; remove the rest
    public async Task SyncPacksAsync(CancellationToken cancellationToken)
    {
        // With no entitlement, nothing is removed here; dropping packs on sign-out is SignOut's
        // job.
        if (_packs is null || !_configured || _runtime.Current is null) return;
        foreach (var (name, capability) in KnownPacks.Capabilities)
        {
            // Access applies the build ceiling, so a pack the account grants but this build's plan
            // does not is removed too.
            if (!Access.Capabilities.Contains(capability))
            {
                _packs.Remove(name);
                continue;
            }
            try
            {
                using var pack = await _runtime.FetchPackAsync(name, cancellationToken).ConfigureAwait(false);
                // A null answer leaves any existing cached file in place.
                if (pack is not null) _packs.Save(name, pack.Envelope);
            }
            catch (Exception error) when (LicensingHost.IsExpected(error))
            {
                // One failing pack is logged and the loop moves on to the next.
                LoaderLog.Error($"licensing.pack.{name}", error);
            }
        }
    }

    public async Task SignInAsync(CancellationToken cancellationToken)
    {
        if (!_configured)
        {
            Say(ref _signInText, UiText.T("Sign-in is not available in this build: no service keys are pinned."));
            return;
        }
        try
        {
            var attempt = _runtime.StartSignIn(cancellationToken);
            Say(ref _signInText, UiText.F("Open this link in your browser (select it to copy), sign in with Discord, then come back: {0}", attempt.Url));
            // Waits until the browser sign-in completes or gives up; the link text stays on screen
            // until then.
            var signedIn = await attempt.Completion.ConfigureAwait(false);
            Say(ref _signInText, signedIn ? UiText.T("Signed in.") : UiText.T("Sign-in did not finish. Start it again."));
            if (signedIn) await SyncPacksAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (IsExpected(error))
        {
            Failed(ref _signInText, "sign-in", error);
        }
        Refresh();
    }

    public void SignOut()
    {
        try
        {
            // If SignOut throws, pack removal is skipped, but the offer and download are still
            // cleared below.
            _runtime.SignOut();
            _packs?.Remove();
        }
        catch (Exception error) when (IsExpected(error))
        {
            Failed(ref _signInText, "sign-out", error);
        }
        // Clearing the offer also makes a download that is still running drop its file when it
        // finishes.
        _offer = null;
        _downloaded = null;
        Say(ref _signInText, string.Empty);
        Refresh();
    }

    public async Task DeleteAccountAsync(string confirmation, CancellationToken cancellationToken)
    {
        // Needs the exact, case-sensitive word DELETE; only surrounding whitespace is ignored.
        if (!string.Equals(confirmation.Trim(), "DELETE", StringComparison.Ordinal))
        {
            Say(ref _keyText, UiText.T("Type DELETE in the confirmation field first: deleting the account cannot be undone and its keys stay spent."));
            return;
        }
        bool done;
        try { done = await _runtime.DeleteAccountAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception error) when (IsExpected(error)) { Failed(ref _keyText, "account deletion", error); return; }
        // Local state is cleared only when the service confirms the deletion; a false answer
        // changes nothing here.
        if (done)
        {
            _packs?.Remove();
            _offer = null;
            _downloaded = null;
        }
        Say(ref _keyText, done ? UiText.T("Your account was deleted.") : UiText.T("The account could not be deleted right now; nothing was changed."));
        Refresh();
    }

    public async Task RedeemAsync(string key, CancellationToken cancellationToken)
    {
        RedeemResult result;
        try { result = await _runtime.RedeemAsync(key.Trim(), cancellationToken).ConfigureAwait(false); }
        catch (Exception error) when (IsExpected(error)) { Failed(ref _keyText, "key redemption", error); return; }
        // Any result not listed, and any new one, falls through to the generic try-again text.
        var text = result switch
        {
            RedeemResult.Redeemed => UiText.T("Key applied."),
            RedeemResult.InvalidKey => UiText.T("That key is not valid or was already used."),
            RedeemResult.PlanNotRaised => UiText.T("That key is for a lower plan than the one you have; it was not used."),
            RedeemResult.SignedOut => UiText.T("Sign in first."),
            _ => UiText.T("The key could not be applied right now. Try again.")
        };
        Say(ref _keyText, text);
        Refresh();
        // Refresh runs first so "Key applied." shows before the pack downloads start.
        if (result == RedeemResult.Redeemed) await SyncPacksAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task CheckAsync(bool download, CancellationToken cancellationToken)
    {
        // Order matters: a beta host needs no sign-in, while a configured build does.
        if (!_configured && _beta is null)
        {
            Say(ref _updateText, UiText.T("Updates are not available in this build: no service keys are pinned."));
            return;
        }
        if (_beta is null && _runtime.Current is null)
        {
            Say(ref _updateText, UiText.T("Sign in to check for updates."));
            return;
        }
        // A cancellation while waiting throws before the try, so no slot is released that was
        // never taken.
        await _busy.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Beta builds read the beta feed and never touch the licence server
            var offer = _beta is not null
                ? await _beta.CheckAsync(_running, _gate, cancellationToken).ConfigureAwait(false)
                : await _runtime.CheckForUpdateAsync(_running, _gate, cancellationToken, _channel()).ConfigureAwait(false);
            // In beta, the offer is logged only when its version differs from the previous one, so
            // 10-minute polls for the same release add no new log lines.
            if (_beta is not null && offer is not null && offer.Kind != UpdateKind.Unchanged &&
                (_offer is null || _offer.Manifest.Version.CompareTo(offer.Manifest.Version) != 0))
                LoaderLog.Info("update.beta.offer", (_running.ToString(), offer.Manifest.Version.ToString(), offer.Kind.ToString()));
            _offer = offer;
            // Every check drops the previous download, so the new offer must be downloaded again
            // before it can be installed.
            _downloaded = null;
            if (offer is null)
            {
                Say(ref _updateText, UiText.T("No release is published for your plan yet."));
            }
            else
            {
                // Example: running a build limited to a lower plan while the offer's manifest is
                // for a higher plan at the same version. The service says Unchanged, but the offer
                // is treated as Available so the higher-plan build can be installed.
                var kind = offer.Kind == UpdateKind.Unchanged && offer.Manifest.Plan > _buildPlan
                    ? UpdateKind.Available
                    : offer.Kind;
                // The record copy carries the raised kind; the local offer keeps the old Kind but
                // is only used for its manifest from here on.
                _offer = offer with { Kind = kind };
                if (kind == UpdateKind.Unchanged)
                {
                    Say(ref _updateText, UiText.F("Up to date ({0}).", _running));
                }
                else
                {
                    var required = kind == UpdateKind.Required ? UiText.T(" (required)") : string.Empty;
                    var forPlan = offer.Manifest.Plan > _buildPlan ? UiText.F(" for your {0} plan", PlanCatalog.PlanName(offer.Manifest.Plan)) : string.Empty;
                    Say(ref _updateText, UiText.F("Version {0}{1} is available{2}.", offer.Manifest.Version, forPlan, required));
                    // Downloads only when asked for and when a staging directory exists; the
                    // download runs while the _busy slot is held.
                    if (download && _staging is not null) await DownloadAsync(offer, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (LicenseException error)
        {
            // A refusal shows the service's failure reason instead of the generic "see the log"
            // text.
            Say(ref _updateText, UiText.F("The update was refused: {0}.", error.Failure));
        }
        catch (Exception error) when (IsExpected(error))
        {
            Failed(ref _updateText, "update check", error);
        }
        finally
        {
            _busy.Release();
        }
        Refresh();
    }

    // Never while the game is running (the agent lives inside it)
    public bool Install() => InstallCore(automatic: false);

    /// <summary>
    /// Checks run in order: launch already started, nothing ready, failed automatic attempt, game
    /// not idle, busy. Each one stops with a visible reason except the first.
    /// </summary>
    private bool InstallCore(bool automatic)
    {
        if (_installStarted) return false;
        if (_downloaded is null || _offer is null || _applier is null)
        {
            Say(ref _updateText, UiText.T("No update is ready to install."));
            return false;
        }
        // The attempt marker is keyed by installer hash: a previous automatic attempt that never launched is
        // remembered, so the same version retries only on a later launch or a manual press (never in a loop)
        var attempted = _offer.Manifest.Installer.Sha256;
        // Example: an automatic run wrote hash H and the installer never restarted the loader. The
        // next automatic run for H stops here, while a manual Install skips this check.
        if (automatic && string.Equals(ReadAttempt(), attempted, StringComparison.Ordinal))
        {
            LoaderLog.Error("update.failed", null, (_offer.Manifest.Version.ToString(), _running.ToString()));
            Say(ref _updateText, UiText.F("The update to {0} did not finish last time. Press the install button to try again; the installer log is update.log in the log folder.", _offer.Manifest.Version));
            return false;
        }
        if (!_idle())
        {
            Say(ref _updateText, UiText.T("Close the game clients first: the update restarts the loader and replaces the agent."));
            return false;
        }
        // A check or download may still be running; never validate-and-launch against a moving staging set
        if (!_busy.Wait(0))
        {
            Say(ref _updateText, UiText.T("An update check is running; try again in a moment."));
            return false;
        }
        try
        {
            // Apply returns null on success, otherwise a message that is shown to the user.
            var applied = _applier.Apply(_downloaded, _offer.Manifest.Installer.Sha256);
            if (applied is not null)
            {
                _downloaded = null; // force a fresh download on the next check
                Say(ref _updateText, UiText.F("The update was not installed: {0}", applied));
                return false;
            }
            // The marker is written only after Apply accepted the file, so the failed-attempt
            // check can only trip on a launched installer.
            WriteAttempt(attempted);
            _installStarted = true;
            Say(ref _updateText, UiText.T("Installing the update; the loader restarts when it is done."));
            // Listeners may shut the loader down; the return value also reports success to
            // callers.
            InstallStarted?.Invoke();
            return true;
        }
        catch (Exception error) when (IsExpected(error))
        {
            Failed(ref _updateText, "update install", error);
            return false;
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>
    /// The timer is stopped first so no new tick starts against a disposed semaphore.
    /// </summary>
    public void Dispose()
    {
        _timer?.Dispose();
        _seats?.Dispose();
        _busy.Dispose();
        _runtime.Changed -= OnRuntimeChanged;
    }

    public async Task TickAsync(CancellationToken cancellationToken)
    {
        // Once the installer was launched, no further refresh/check/install attempts may overlap it
        if (_installStarted) return;
        try
        {
            if (_configured)
            {
                await _runtime.RefreshAsync(cancellationToken).ConfigureAwait(false);
                await SyncPacksAsync(cancellationToken).ConfigureAwait(false);
            }
            // Read on every tick, so the shell can switch automatic updates on or off at any time.
            if (_automatic())
            {
                await CheckAsync(download: true, cancellationToken).ConfigureAwait(false);
                // Installs only when a download is ready and the game is idle; otherwise the file
                // waits for a manual install or a later tick.
                if (_downloaded is not null && _idle()) InstallCore(automatic: true);
            }
        }
        catch (Exception error) when (IsExpected(error))
        {
            Failed(ref _updateText, "scheduled update", error);
        }
    }

    /// <summary>
    /// Only refusals are handled here; other failures reach CheckAsync's handler and show as a
    /// failed update check.
    /// </summary>
    private async Task DownloadAsync(UpdateOffer offer, CancellationToken cancellationToken)
    {
        try
        {
            // Bounded so a silent server cannot leave the downloading state stuck
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 20-minute limit is linked to the caller's token, so either one cancels the
            // download.
            limit.CancelAfter(TimeSpan.FromMinutes(20));
            var downloaded = _beta is not null
                ? await _beta.DownloadAsync(offer, _staging, limit.Token).ConfigureAwait(false)
                : await _runtime.DownloadAsync(offer, _staging, limit.Token).ConfigureAwait(false);
            // A sign-out during the download cleared the offer, so the file is not kept for install.
            if (_offer is null) return;
            _downloaded = downloaded;
            Say(ref _updateText, UiText.F("Version {0} is downloaded and ready to install.", offer.Manifest.Version));
        }
        catch (LicenseException error)
        {
            _downloaded = null;
            Say(ref _updateText, UiText.F("The download was refused: {0}.", error.Failure));
        }
    }

    private void OnRuntimeChanged() => Refresh();

    // Local bookkeeping only: a full disk or locked file must never block the licensing tick
    private string AttemptFile => _staging is null ? null : Path.Combine(_staging, "update-attempt.txt");

    private string ReadAttempt()
    {
        try { var file = AttemptFile; return file is not null && File.Exists(file) ? File.ReadAllText(file).Trim() : null; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    private void WriteAttempt(string sha256)
    {
        try { var file = AttemptFile; if (file is not null) File.WriteAllText(file, sha256); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LoaderLog.Error("update.attempt", error);
        }
    }

    /// <summary>
    /// Everything counts as expected except these three, which the handlers let through.
    /// </summary>
    private static bool IsExpected(Exception error) => error is not (OutOfMemoryException or StackOverflowException or AccessViolationException);

    private void Failed(ref string field, string what, Exception error)
    {
        // Example: "update check" becomes the log event "licensing.update-check".
        LoaderLog.Error($"licensing.{what.Replace(' ', '-')}", error);
        // The user sees only the exception type name; the details are in the log.
        Say(ref field, UiText.F("The {0} failed ({1}); see the log.", UiText.T(what), error.GetType().Name));
    }

    // Anything left in the staging directory is from the previous session (crash leftovers, refused partial
    // downloads) and must not pile up across sessions
    private void PruneStaging()
    {
        if (_staging is null || !Directory.Exists(_staging)) return;
        try
        {
            // Only .msi and .part files match, compared case-sensitively. update-attempt.txt
            // survives, which lets the failed-attempt marker carry across sessions.
            foreach (var file in Directory.EnumerateFiles(_staging).Where(path => path.EndsWith(".msi", StringComparison.Ordinal) || path.EndsWith(".part", StringComparison.Ordinal)))
                File.Delete(file);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LoaderLog.Error("licensing.prune", error);
        }
    }

    private void Refresh()
    {
        // Limited by the build ceiling even when unconfigured, so PlanText never names a plan
        // above the build's plan.
        var access = BuildPlan.Limit(_runtime.Access, _buildPlan);
        var app = PlanCatalog.PlanName(access.Plan);
        var build = PlanCatalog.PlanName(_buildPlan);
        // The plan name is capitalised, and for any build plan other than Pro a ", <plan> build"
        // suffix names the ceiling.
        PlanText = char.ToUpperInvariant(app[0]) + app[1..] + (access.Degraded ? UiText.T(" (the paid plan lapsed or could not be renewed)") : string.Empty) +
            (_buildPlan == Plan.Pro ? string.Empty : UiText.F(", {0} build", build));
        // A beta/test build runs with no account business: the licence status line says so instead of showing
        // an endless "signed out" while the client runs
        if (_beta is not null)
        {
            // A beta host replaces the plan text computed above and skips the account states.
            PlanText = _buildPlan == Plan.Pro ? UiText.T("Beta test: every feature is on") : UiText.F("Beta test, {0} build", build);
            _accountText = UiText.T("Beta test build: no account is needed; updates come from the beta channel on their own.");
            Changed?.Invoke();
            return;
        }
        // The default arm covers every other state, which is shown as signed in along with its
        // validity window.
        var state = _runtime.State switch
        {
            LicenseState.Unconfigured => UiText.T("Not configured: no service keys are pinned in this build, so the product runs as Free."),
            LicenseState.SignedOut => UiText.T("Signed out."),
            LicenseState.Expired => UiText.T("Signed in, but the entitlement expired and could not be renewed yet."),
            LicenseState.Offline => UiText.T("Offline: using the last signed entitlement") + Until(),
            _ => UiText.T("Signed in") + Until()
        };
        _accountText = state;
        Changed?.Invoke();
    }

    private string Until()
    {
        var entitlement = _runtime.Current;
        // Grace hours are the gap between UsableUntil and ExpiresAt, rounded to whole hours.
        // Example: if the usable time ends 48 hours after expiry, the text shows "48 h of grace".
        return entitlement is null ? "." : UiText.F(" (valid until {0}, then {1} h of grace).", entitlement.ExpiresAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture), (EntitlementPolicy.UsableUntil(entitlement.IssuedAt, entitlement.ExpiresAt) - entitlement.ExpiresAt).TotalHours.ToString("0", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Every text change raises Changed, so one operation can fire several events.
    /// </summary>
    private void Say(ref string field, string text)
    {
        field = text;
        Changed?.Invoke();
    }
}
