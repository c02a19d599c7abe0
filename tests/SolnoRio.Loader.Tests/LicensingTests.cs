/*
 * Tests licensing and updates. The cases cover token, manifest and pack verification against keys
 * made by TestSigner, and the runtime's state through refresh failures and a sign-in. They also
 * cover seat leases on a clock that moves only when told, staged installers behind a headless
 * window, the plan ladder with its grace and build ceiling, account deletion after a token
 * rotation, and version precedence. The Start helper builds a LicensingStart with its timers not
 * started, so the tests call each tick and check themselves. Nested HttpMessageHandler classes
 * answer HTTP calls in process.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.Time.Testing;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.Licensing;
using SolnoRio.Loader.Stubs;
using SolnoRio.Stubs;
using Xunit;
using static SolnoRio.Loader.Tests.TestSigner;

namespace SolnoRio.Loader.Tests;

public class LicensingTests
{
    /// <summary>
    /// The running process's runtime identifier serves as the architecture in settings and
    /// manifests, so they match this machine.
    /// </summary>
    static readonly string Arch = RuntimeInformation.RuntimeIdentifier;

    /// <summary>
    /// Defaults to the Pro plan, a RecordingUpdateApplier, a new HttpClient, an idle check that
    /// answers true and automatic installs off; the running version is set to 1.5.0, and secrets go
    /// to secrets.json in the folder, so a second Start over the same folder reads what the first
    /// wrote.
    /// </summary>
    internal static LicensingStart Start(string folder, LicensingSettings? settings = null, BetaSettings? beta = null, Plan plan = Plan.Pro,
        HttpClient? http = null, IUpdateApplier? applier = null, Func<bool>? idle = null, Func<bool>? automatic = null) =>
        new(folder, new FileSecretStore(Path.Combine(folder, "secrets.json")), applier ?? new RecordingUpdateApplier(), http ?? new HttpClient(),
            settings, beta, new SemVer(1, 5, 0), plan, idle ?? (() => true), automatic ?? (() => false), startTimers: false);

    [Fact]
    public async Task TheProgramStartsOnTheFreePlanWithThePaidSectionsLocked()
    {
        // Reads the plan stamped into the App assembly's metadata; the test expects this build to
        // be Free.
        var metadata = typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(item => item.Key == "SolnoRio.Plan");
        Assert.True(PlanCatalog.TryParse(metadata.Value, out var plan));
        Assert.Equal(Plan.Free, plan);
        // The build ships without the service's settings.
        var settings = LicensingConfig.Load(installedCopy: true, Arch);
        Assert.Null(settings);
        Assert.Null(BetaConfig.Load(Arch));

        // With no settings, starting creates no reporter and the host reports that it is not
        // configured.
        using var start = Start(TempFolder(), settings, plan: plan);
        await start.Host.StartAsync(CancellationToken.None);
        Assert.Null(start.Reporter);
        Assert.Equal("Free, free build", start.Host.PlanText);
        Assert.StartsWith("Not configured", start.Host.StateText);
        // The gate names the lowest plan that opens a locked section and gives null for open ones;
        // modes are looked up by their own names.
        Assert.False(start.Gate.Allows("cheats"));
        Assert.Equal("Needs the plus plan.", start.Gate.LockedReason("cheats"));
        Assert.Equal("Needs the pro plan.", start.Gate.LockedReason("raids"));
        Assert.Null(start.Gate.LockedReason("fishing"));
        Assert.Null(start.Gate.LockedReason("combat"));
        Assert.Equal("Needs the pro plan.", start.Gate.LockedReasonForMode("Raids"));
        Assert.Equal("Needs the plus plan.", start.Gate.LockedReasonForMode("Quest"));
        Assert.Null(start.Gate.LockedReasonForMode("LoD"));
        // Every page has a plan that opens it.
        Assert.All(FeatureCatalog.Sections, section => start.Gate.LockedReason(section.Id));
        // Without pinned keys, sign-in and the update check end at once with text explaining why.
        await start.Host.SignInAsync(CancellationToken.None);
        Assert.Equal("Sign-in is not available in this build: no service keys are pinned.", start.Host.SignInText);
        await start.Host.CheckAsync(download: true, CancellationToken.None);
        Assert.Equal("Updates are not available in this build: no service keys are pinned.", start.Host.UpdateText);
    }

    [Fact]
    public void TheVerifiersAcceptWhatThePinnedKeySignedAndRefuseTheRest()
    {
        // Tokens from the second signer are well formed but signed with keys the verifier was not
        // given, so they must read as BadSignature.
        var signer = new TestSigner();
        var other = new TestSigner();
        var now = DateTimeOffset.UtcNow;
        // A device id of the form sha256: followed by 64 hex digits; the last token case binds a
        // token to it and checks it against another id.
        var device = "sha256:" + new string('a', 64);
        var tokens = new EntitlementVerifier(signer.Keys, Issuer);

        // Issued a minute ago and bound to the device; the asserts show the signer's default
        // claims give Plus, two seats and two capabilities.
        var entitlement = tokens.Verify(signer.Token(now.AddMinutes(-1), c => c["device"] = device), now, device);
        Assert.Equal(Plan.Plus, entitlement.Plan);
        Assert.Equal(2, entitlement.Seats);
        Assert.True(entitlement.Capabilities.SetEquals(["quests", "cheats"]));
        Assert.Equal(LicenseFailure.BadSignature, Failure(() => tokens.Verify(other.Token(now), now)));
        Assert.Equal(LicenseFailure.WrongAudience, Failure(() => tokens.Verify(signer.Token(now, c => c["aud"] = "another"), now)));
        Assert.Equal(LicenseFailure.WrongIssuer, Failure(() => tokens.Verify(signer.Token(now, c => c["iss"] = "https://other.test"), now)));
        // An expiry 26 hours ahead is refused as Malformed rather than accepted.
        Assert.Equal(LicenseFailure.Malformed, Failure(() => tokens.Verify(signer.Token(now, c => c["exp"] = now.AddHours(26).ToUnixTimeSeconds()), now)));
        // A default token issued two hours back is expired, and one issued five minutes ahead is
        // not yet valid.
        Assert.Equal(LicenseFailure.Expired, Failure(() => tokens.Verify(signer.Token(now.AddHours(-2)), now)));
        Assert.Equal(LicenseFailure.NotYetValid, Failure(() => tokens.Verify(signer.Token(now.AddMinutes(5)), now)));
        Assert.Equal(LicenseFailure.WrongPlan, Failure(() => tokens.Verify(signer.Token(now, c => c["build"] = "pro"), now)));
        Assert.Equal(LicenseFailure.WrongDevice, Failure(() => tokens.Verify(signer.Token(now, c => c["device"] = device), now, "sha256:" + new string('b', 64))));

        var installer = "installer bytes"u8.ToArray();
        var manifests = new ManifestVerifier(signer.Keys);
        // Verifies a manifest from the given signer against Plus, win-x64 and stable, at now plus
        // the given days; each case changes one field from the accepted defaults.
        UpdateManifest Release(TestSigner by, string plan = "plus", string arch = "win-x64", string channel = "stable", string version = "2.1.0",
            string path = "setup.msi", int days = 0) => manifests.Verify(by.Envelope(Manifest(now, plan, arch, channel, version, installer, path)),
            now.AddDays(days), Plan.Plus, "win-x64", "stable");
        // The accepted release reports version 2.1.0 and the installer's byte length as its size.
        Assert.Equal(("2.1.0", installer.Length), (Release(signer).Version.ToString(), (int)Release(signer).Installer.Size));
        Assert.Equal(LicenseFailure.BadSignature, Failure(() => Release(other)));
        Assert.Equal(LicenseFailure.WrongPlan, Failure(() => Release(signer, plan: "pro")));
        Assert.Equal(LicenseFailure.WrongArchitecture, Failure(() => Release(signer, arch: "win-arm64")));
        Assert.Equal(LicenseFailure.WrongChannel, Failure(() => Release(signer, channel: "beta")));
        // Two days on, the manifest has expired.
        Assert.Equal(LicenseFailure.Expired, Failure(() => Release(signer, days: 2)));
        // An artifact path that climbs out of its folder is UnsafeArtifact.
        Assert.Equal(LicenseFailure.UnsafeArtifact, Failure(() => Release(signer, path: "../setup.msi")));
        Assert.Equal(LicenseFailure.Malformed, Failure(() => Release(signer, version: "0.9.0")));

        var packs = new PackVerifier(signer.Keys);
        // Verifies a pack asked for by name against the Plus plan and the capabilities of the
        // entitlement verified above.
        VerifiedPack Fetch(TestSigner by, string name = "quest-tuning", string capability = "quests", string plan = "plus", string asked = "quest-tuning") =>
            packs.Verify(by.Envelope(Pack(now, name, capability, plan)), now, asked, Plan.Plus, entitlement.Capabilities);
        // VerifiedPack holds a JsonDocument, so it is disposed after its rooms count of 3 is read.
        using (var pack = Fetch(signer))
            Assert.Equal(3, pack.Data.RootElement.GetProperty("rooms").GetInt32());
        Assert.Equal(LicenseFailure.BadSignature, Failure(() => Fetch(other)));
        // The raid pack is refused because raid is not among the entitlement's capabilities.
        Assert.Equal(LicenseFailure.CapabilityNotInPlan, Failure(() => Fetch(signer, "raid-presets", "raid", asked: "raid-presets")));
        Assert.Equal(LicenseFailure.WrongPlan, Failure(() => Fetch(signer, plan: "pro")));
        // Asking for a name other than the one the pack carries is Malformed.
        Assert.Equal(LicenseFailure.Malformed, Failure(() => Fetch(signer, asked: "raid-presets")));
    }

    [Fact]
    public async Task AgainstTheRefusingServerEveryCallEndsAsTheCodeSays()
    {
        // A local server that refuses the host's calls; it records each request line in Requests
        // and lets RefreshStatus choose the refresh answer.
        using var server = new RefusingLicenceServer();
        var signer = new TestSigner();
        var folder = TempFolder();
        var store = new FileSecretStore(Path.Combine(folder, "secrets.json"));
        // A stored refresh token and a minute-old entitlement let LoadCached start signed in
        // without a network call.
        store.Set("license.refresh", "r-1");
        store.Set("license.entitlement", signer.Token(DateTimeOffset.UtcNow.AddMinutes(-1)));
        // The host's HttpClient runs through SlowTokenExchange, so only the token exchange is
        // slowed.
        using var start = Start(folder, new LicensingSettings(server.Url, Issuer, signer.Keys, signer.Keys, Arch), http: new HttpClient(new SlowTokenExchange()));
        var host = start.Host;
        host.Runtime.LoadCached();
        Assert.Equal(LicenseState.SignedIn, host.Runtime.State);
        // Behind the gate, on the test's own key and plan.
        Assert.True(start.Gate.Allows("cheats"));

        // Each call against the refusing server ends in its own result: a rejected key, no seat,
        // no release, and a null pack.
        await host.RedeemAsync("AAAA-BBBB-CCCC", CancellationToken.None);
        Assert.Equal("That key is not valid or was already used.", host.KeyText);
        Assert.NotEqual(SeatResult.Granted, (await host.Seats.AcquireAsync("client-1", CancellationToken.None)).Result);
        await host.CheckAsync(download: true, CancellationToken.None);
        Assert.Equal("No release is published for your plan yet.", host.UpdateText);
        Assert.Null(await host.Runtime.FetchPackAsync("quest-tuning", CancellationToken.None));

        // A 503 on refresh keeps the cached entitlement and moves the runtime to Offline.
        server.RefreshStatus = 503;
        await host.TickAsync(CancellationToken.None);
        Assert.Equal(LicenseState.Offline, host.Runtime.State);
        // The grace runs from the issue time: an hour-long token keeps 71 h after it expires.
        Assert.StartsWith("Offline: using the last signed entitlement (valid until ", host.StateText);
        Assert.EndsWith(", then 71 h of grace).", host.StateText);

        // A 401 on refresh signs out, removes the refresh token from the store and closes the
        // gate.
        server.RefreshStatus = 401;
        await host.TickAsync(CancellationToken.None);
        Assert.Equal("Signed out.", host.StateText);
        Assert.Null(store.Get("license.refresh"));
        Assert.False(start.Gate.Allows("cheats"));

        // Sign-in: a local connection that sends a wrong request and resets is let go, one that never
        // speaks stalls the listener for its 2 s and is dropped; the browser's callback then reaches
        // the token exchange, which is slower than 2 s and refused, and the browser is told so.
        var signingIn = host.SignInAsync(CancellationToken.None);
        // The sign-in text ends with the browser link; its query names the local listener's port
        // and the state value the callback has to send back.
        var link = new Uri(host.SignInText[host.SignInText.IndexOf("http", StringComparison.Ordinal)..]);
        var query = HttpUtility.ParseQueryString(link.Query);
        var port = int.Parse(query["port"]!);
        // A linger of zero makes disposal send a reset right after the bad request.
        using (var reset = new TcpClient { LingerState = new LingerOption(true, 0) })
        {
            await reset.ConnectAsync(IPAddress.Loopback, port);
            await reset.GetStream().WriteAsync("GET / HTTP/1.1\r\n\r\n"u8.ToArray());
        }
        // This connection never writes; the 200 ms wait lets the listener take it before the
        // browser's request arrives.
        using var silent = new TcpClient();
        await silent.ConnectAsync(IPAddress.Loopback, port);
        await Task.Delay(200);
        using var browser = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // The callback sends the expected state and a one-time code, and the browser is answered
        // 400 once the slow exchange is refused.
        using var callback = await browser.GetAsync($"http://127.0.0.1:{port}/callback?state={query["state"]}&code=one-time-code");
        await signingIn;
        Assert.Equal(HttpStatusCode.BadRequest, callback.StatusCode);
        Assert.Equal("Sign-in did not finish. Start it again.", host.SignInText);
        Assert.Equal(LicenseState.SignedOut, host.Runtime.State);
        // The request log shows that the exchange carried the code, and that the earlier pack
        // fetch reached the server.
        Assert.Contains(server.Requests, line => line.StartsWith("POST /v1/auth/token", StringComparison.Ordinal) && line.Contains("one-time-code"));
        Assert.Contains(server.Requests, line => line.StartsWith("GET /v1/packs/quest-tuning", StringComparison.Ordinal));
    }

    /// <summary>Holds the token exchange 2.5 s, as a slow network does.</summary>
    sealed class SlowTokenExchange() : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only the token path waits 2.5 s, and the wait honours the token, so a caller that
            // cancels ends it early.
            if (request.RequestUri!.AbsolutePath == "/v1/auth/token") await Task.Delay(2500, cancellationToken);
            return await base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// Grants a 60 s lease with three seats for any key except "full", which gets Full, and records
    /// every key asked and released.
    /// </summary>
    sealed class Seats : ISeatService
    {
        public readonly List<string> Asked = [], Released = [];

        public Task<SeatOutcome> AcquireSeatAsync(string clientKey, CancellationToken cancellationToken)
        {
            // The lists are locked because the keeper calls from its timer while the test reads
            // them.
            lock (Asked) Asked.Add(clientKey);
            return Task.FromResult(clientKey == "full" ? new SeatOutcome(SeatResult.Full, 3) : new SeatOutcome(SeatResult.Granted, 3, 60));
        }

        public Task ReleaseSeatAsync(string clientKey, CancellationToken cancellationToken)
        {
            lock (Released) Released.Add(clientKey);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Polls up to 200 times at 10 ms, about two seconds, then asserts, so a condition that never
    /// holds fails instead of hanging.
    /// </summary>
    static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }

    [Fact]
    public async Task TheSeatKeeperAsksBeatsAndReleasesOnItsTimer()
    {
        // FakeTimeProvider moves only when Advance is called, so each heartbeat falls at a step
        // the test chooses.
        var time = new FakeTimeProvider();
        var service = new Seats();
        using var keeper = new SeatLeaseKeeper(service, "install-secret", time);
        var started = new DateTime(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        // The same process id and start time give the same key; another id gives another key.
        var key = keeper.KeyFor(4321, started);
        Assert.Equal(key, keeper.KeyFor(4321, started));
        Assert.NotEqual(key, keeper.KeyFor(4322, started));

        Assert.Equal(SeatResult.Granted, (await keeper.AcquireAsync(key, CancellationToken.None)).Result);
        Assert.Equal(SeatResult.Full, (await keeper.AcquireAsync("full", CancellationToken.None)).Result);
        // A 60 s lease is taken again every 20 s; a refused key is not kept.
        Assert.Equal(TimeSpan.FromSeconds(20), keeper.HeartbeatPeriod);
        // One period later the keeper renews the granted key but not "full", so Asked reads key,
        // "full", key.
        time.Advance(TimeSpan.FromSeconds(20));
        await Until(() => { lock (service.Asked) return service.Asked.Count == 3; });
        Assert.Equal([key, "full", key], service.Asked);

        // A released key leaves the heartbeat: the next period adds no request and Asked stays at
        // three.
        keeper.Release(key);
        await Until(() => { lock (service.Released) return service.Released.Count == 1; });
        time.Advance(TimeSpan.FromSeconds(20));
        await Task.Delay(50);
        Assert.Equal(3, service.Asked.Count);

        await keeper.AcquireAsync("a", CancellationToken.None);
        await keeper.AcquireAsync("b", CancellationToken.None);
        // "full" was never held, so Released ends with the key released earlier plus "a" and "b"
        // from ReleaseAllAsync.
        await keeper.ReleaseAllAsync(TimeSpan.FromSeconds(2));
        Assert.Equal(new[] { key, "a", "b" }.Order(), service.Released.Order());
    }

    /// <summary>
    /// Serves bodies looked up by absolute URI and answers 404 for any other; each response carries
    /// its request.
    /// </summary>
    sealed class BetaOrigin : HttpMessageHandler
    {
        public readonly Dictionary<string, byte[]> Files = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(Files.TryGetValue(request.RequestUri!.AbsoluteUri, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body), RequestMessage = request }
                : new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request });
    }

    [AvaloniaFact]
    public async Task AStagedInstallerIsInstalledOnlyWithNoClientAttachedOncePerHashAndTheWindowClosesForIt()
    {
        var signer = new TestSigner();
        var installer = "MSI 2.0.0"u8.ToArray();
        var origin = new BetaOrigin();
        // The manifest sits under the runtime identifier; the origin serves one signed for the
        // free plan, the beta channel and version 2.0.0, built from this installer's bytes.
        var beta = new BetaSettings(new Uri($"https://beta.test/{Arch}/manifest.json"), null, signer.Keys);
        origin.Files[beta.ManifestUrl.AbsoluteUri] = System.Text.Encoding.UTF8.GetBytes(
            signer.Envelope(Manifest(DateTimeOffset.UtcNow, "free", Arch, "beta", "2.0.0", installer)));
        var applier = new RecordingUpdateApplier();
        var folder = TempFolder();
        await using var worlds = new WorldPlatform();
        // Declared before Open so the idle callback, read when a tick runs, can see the dashboard
        // built later.
        DashboardStart? dashboard = null;
        // Both starts share the folder and the applier, so the second sees the first's staged file
        // and its install.
        LicensingStart Open() => Start(folder, beta: beta, plan: Plan.Free, http: new HttpClient(origin), applier: applier,
            idle: () => dashboard!.Idle, automatic: () => true);

        using (var start = Open())
        {
            var host = start.Host;
            // The window as the program builds it, over a stand-in game client.
            var settings = new SettingsStart(start.Gate, new ProfileStore(Path.Combine(folder, "ui-profile.json")), host);
            // start: false keeps the dashboard from running by itself; Refresh is called once by
            // hand.
            dashboard = new DashboardStart(worlds.Platform, settings, start.Gate, null, new HttpClient(), folder, start: false);
            var window = new MainWindow(settings, dashboard.Dashboard, host);
            window.Show();
            dashboard.Dashboard.Refresh();
            // Serving a world makes a game client appear, so the dashboard stops being idle.
            var amber = worlds.Serve(new World());
            await DashboardTests.Until(() => !dashboard.Idle);
            // An installer that is not the one the manifest names is refused.
            origin.Files[$"https://beta.test/{Arch}/SolnoRio-setup.msi"] = "MSI 2.0.1"u8.ToArray();
            // The manifest was built from other installer bytes, so this download is refused and
            // no update is ready.
            await host.TickAsync(CancellationToken.None);
            Assert.Equal("The download was refused: UntrustedDownload.", host.UpdateText);
            Assert.False(host.UpdateReady);

            // A staged file of the installer's name and size but other bytes is fetched again.
            var staged = Path.Combine(folder, "updates", Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(installer)) + ".msi");
            File.WriteAllBytes(staged, "MSI 2.0.1"u8.ToArray());
            origin.Files[$"https://beta.test/{Arch}/SolnoRio-setup.msi"] = installer;
            await host.TickAsync(CancellationToken.None);
            Assert.Equal("Version 2.0.0 is downloaded and ready to install.", host.UpdateText);
            // The staged file now holds the right bytes, yet nothing installs while a client is
            // attached, and the settings action asks to close the clients.
            Assert.Equal(installer, File.ReadAllBytes(staged));
            Assert.Empty(applier.Installs);
            SettingsTests.Setting(settings, "updates.install").ActionCommand!.Execute(null);
            Assert.StartsWith("Close the game clients first", host.UpdateText);

            // After the client closes and the dashboard turns idle, two ticks lead to one install,
            // and the window then closes.
            await worlds.CloseAsync(amber);
            await DashboardTests.Until(() => dashboard.Idle);
            await host.TickAsync(CancellationToken.None);
            await host.TickAsync(CancellationToken.None);
            Assert.Single(applier.Installs);
            Assert.Equal("Installing the update; the loader restarts when it is done.", host.UpdateText);
            await DashboardTests.Until(() => !window.IsVisible);
        }

        // The next start finds the same installer already tried: it waits for a manual install.
        using var again = Open();
        // The second start, over the same folder, installs nothing on its tick; an explicit
        // Install returns true and brings the count to two.
        await again.Host.TickAsync(CancellationToken.None);
        Assert.Single(applier.Installs);
        Assert.StartsWith("The update to 2.0.0 did not finish last time.", again.Host.UpdateText);
        Assert.True(again.Host.Install());
        Assert.Equal(2, applier.Installs.Count);
    }

    [Fact]
    public void TheAccessLadderGraceAndBuildCeilingFollowThePolicy()
    {
        var signer = new TestSigner();
        var now = DateTimeOffset.UtcNow;
        var tokens = new EntitlementVerifier(signer.Keys, Issuer);
        // Grace runs 72 h from the issue time: 30 h after a day-long token expired, the cache still counts.
        var dayLong = signer.Token(now.AddHours(-54), c => c["exp"] = now.AddHours(-30).ToUnixTimeSeconds());
        // Issued 54 h ago and expired 30 h ago, the token is refused as Expired by Verify.
        Assert.Equal(LicenseFailure.Expired, Failure(() => tokens.Verify(dayLong, now)));
        var cached = tokens.VerifyCached(dayLong, now);
        // VerifyCached still reads it; grace ends 72 h after issue, so 72 − 54 = 18 h from now.
        Assert.Equal(now.AddHours(18).ToUnixTimeSeconds(), EntitlementPolicy.UsableUntil(cached.IssuedAt, cached.ExpiresAt).ToUnixTimeSeconds());
        Assert.Equal(Plan.Plus, EntitlementPolicy.Evaluate(cached, now).Plan);
        // At 19 h the grace is over: the plan falls to Free, marked degraded, with one seat.
        var lapsed = EntitlementPolicy.Evaluate(cached, now.AddHours(19));
        Assert.Equal((Plan.Free, true, 1), (lapsed.Plan, lapsed.Degraded, lapsed.Seats));
        // No entitlement at all is plain Free, not degraded.
        Assert.False(EntitlementPolicy.Evaluate(null, now).Degraded);

        // Seats: unlimited only on an unlimited plan, never above the plan's count; capabilities within the plan.
        Assert.Equal(LicenseFailure.WrongPlan, Failure(() => tokens.Verify(signer.Token(now, c => c["seats"] = null), now)));
        // Four seats on a Plus token is refused as WrongPlan, as null (unlimited) seats are above;
        // a raid capability is not in Plus.
        Assert.Equal(LicenseFailure.WrongPlan, Failure(() => tokens.Verify(signer.Token(now, c => c["seats"] = 4), now)));
        Assert.Equal(LicenseFailure.CapabilityNotInPlan, Failure(() => tokens.Verify(signer.Token(now, c => c["caps"] = new[] { "raid" }), now)));
        // A Pro token may carry unlimited seats, read back as null.
        var pro = tokens.Verify(signer.Token(now, c => { c["plan"] = c["build"] = "pro"; c["seats"] = null; c["caps"] = new[] { "raid", "cheats" }; }), now);
        Assert.Null(pro.Seats);

        // The build caps the plan: a Pro entitlement on a Plus build gets Plus, with Plus's seats.
        var capped = BuildPlan.Limit(EntitlementPolicy.Evaluate(pro, now), Plan.Plus);
        // Limiting the Pro result to a Plus build gives Plus with three seats and drops the raid
        // capability.
        Assert.Equal((Plan.Plus, 3), (capped.Plan, capped.Seats));
        Assert.DoesNotContain("raid", capped.Capabilities);
        // When the build allows more than the entitlement, Limit keeps the very same capabilities
        // set.
        Assert.Same(cached.Capabilities, BuildPlan.Limit(EntitlementPolicy.Evaluate(cached, now), Plan.Pro).Capabilities);
        // The gate over the capped result locks a Pro section and opens one Plus allows.
        var gate = new PlanGate(() => capped);
        Assert.Equal("Needs the pro plan.", gate.LockedReason("multibox"));
        Assert.Null(gate.LockedReason("quest"));
    }

    [Fact]
    public void AnEntitlementPastItsGraceReadsExpiredNotSignedIn()
    {
        var signer = new TestSigner();
        var folder = TempFolder();
        var store = new FileSecretStore(Path.Combine(folder, "secrets.json"));
        store.Set("license.refresh", "r-1");
        // Issued 80 h ago, the entitlement is past the 72 h grace, so with a refresh token stored
        // it reads Expired.
        store.Set("license.entitlement", signer.Token(DateTimeOffset.UtcNow.AddHours(-80)));
        using var start = Start(folder, new LicensingSettings(new Uri("http://127.0.0.1:9/"), Issuer, signer.Keys, signer.Keys, Arch));
        start.Host.Runtime.LoadCached();
        Assert.Equal(LicenseState.Expired, start.Host.Runtime.State);
        Assert.Equal("Signed in, but the entitlement expired and could not be renewed yet.", start.Host.StateText);
        // Forgetting the refresh token reads as signed out after a restart.
        start.Host.SignOut();
        // SignOut forgot the refresh token, so a new Start over the same folder reads signed out.
        using var again = Start(folder, new LicensingSettings(new Uri("http://127.0.0.1:9/"), Issuer, signer.Keys, signer.Keys, Arch));
        again.Host.Runtime.LoadCached();
        Assert.Equal("Signed out.", again.Host.StateText);
    }

    /// <summary>
    /// Records path and body of each call; refresh answers a newly signed entitlement with refresh
    /// token r-next, and any other path 204.
    /// </summary>
    sealed class RotatingService(TestSigner signer) : HttpMessageHandler
    {
        public readonly List<string> Calls = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls.Add(request.RequestUri!.AbsolutePath + " " + await request.Content!.ReadAsStringAsync(cancellationToken));
            var answer = request.RequestUri.AbsolutePath == "/v1/auth/refresh"
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent(new { entitlement = signer.Token(DateTimeOffset.UtcNow), refreshToken = "r-next" }) }
                : new HttpResponseMessage(HttpStatusCode.NoContent);
            answer.RequestMessage = request;
            return answer;
        }

        /// <summary>
        /// Serialises with System.Text.Json defaults, so the anonymous type's property names are
        /// written as declared.
        /// </summary>
        static StringContent JsonContent(object body) => new(System.Text.Json.JsonSerializer.Serialize(body));
    }

    [Fact]
    public async Task DeletingTheAccountSendsTheRefreshTokenTheRotationLeft()
    {
        var signer = new TestSigner();
        var service = new RotatingService(signer);
        var store = new FileSecretStore(Path.Combine(TempFolder(), "secrets.json"));
        store.Set("license.refresh", "r-old");
        // Three minutes left: the deletion refreshes first, which spends r-old.
        store.Set("license.entitlement", signer.Token(DateTimeOffset.UtcNow.AddMinutes(-57)));
        var runtime = new LicenseRuntime(new LicensingSettings(new Uri("https://licence.test/"), Issuer, signer.Keys, signer.Keys, Arch),
            new HttpClient(service), store, TimeProvider.System);
        runtime.LoadCached();
        // The deletion refreshes first, so the delete request must carry r-next, and afterwards
        // the runtime is signed out.
        Assert.True(await runtime.DeleteAccountAsync(CancellationToken.None));
        Assert.Equal(["/v1/auth/refresh", "/v1/account/delete"], service.Calls.Select(call => call.Split(' ')[0]));
        Assert.Contains("\"refreshToken\":\"r-next\"", service.Calls[1]);
        Assert.Equal(LicenseState.SignedOut, runtime.State);
    }

    [Fact]
    public void UpdatesAreDecidedByVersionPrecedence()
    {
        var gate = new UpdateGate();
        // Builds a beta, Free manifest for the given version with 1.2.0 as its second version,
        // which is what makes the first case Required.
        UpdateManifest Release(string version) => new(1, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1), "beta", Plan.Free, Arch,
            Parse(version), Parse("1.2.0"), new UpdateArtifact("setup.msi", new string('0', 64), 1, "setup.msi"));
        static SemVer Parse(string text) => SemVer.TryParse(text, out var value) ? value : throw new FormatException(text);

        // 1.2.0-rc.1 precedes 1.2.0, so this update is Required.
        Assert.Equal(UpdateKind.Required, gate.Decide(Release("2.0.0"), Parse("1.2.0-rc.1")));
        // Numeric prerelease parts compare as numbers: beta.10 comes after beta.2.
        Assert.Equal(UpdateKind.Available, gate.Decide(Release("2.0.0-beta.10"), Parse("2.0.0-beta.2")));
        // A release comes after its own prereleases.
        Assert.Equal(UpdateKind.Available, gate.Decide(Release("2.0.0"), Parse("2.0.0-beta.10")));
        // Build metadata does not count in precedence.
        Assert.Equal(UpdateKind.Unchanged, gate.Decide(Release("2.0.0"), Parse("2.0.0+build.5")));
        // 2.0.0-beta precedes 2.0.0-beta.1, so it is no update.
        Assert.Equal(UpdateKind.Unchanged, gate.Decide(Release("2.0.0-beta"), Parse("2.0.0-beta.1")));
        // 1.9.9 is below 1.10.0 when compared as numbers, not text.
        Assert.Equal(UpdateKind.Unchanged, gate.Decide(Release("1.9.9"), Parse("1.10.0")));
        // ToString keeps the prerelease and drops the build metadata.
        Assert.Equal("2.0.0-rc.1", Parse("2.0.0-rc.1+x").ToString());
        // Refused: a missing patch, a leading zero, an empty prerelease, a numeric prerelease with
        // a leading zero, a v prefix, and null.
        Assert.All(["1.0", "01.0.0", "1.0.0-", "1.0.0-01", "v1.0.0", null], text => Assert.False(SemVer.TryParse(text, out _)));
    }
}
