namespace SolnoRio.Loader.Core.Licensing;

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

/// <summary>
/// Owns the signed-in state for the life of the application. Recoverable network and verification
/// failures keep the last verified entitlement for its remaining lifetime and then fail closed.
/// </summary>
public sealed class LicenseRuntime : ISeatService
{
	private const string RefreshName = "license.refresh";
	private const string EntitlementName = "license.entitlement";
	private const string SeatInstallName = "seats.install";
	private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(3);
	private static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(2);
	private static readonly TimeSpan SeatTimeout = TimeSpan.FromSeconds(8);

	private readonly LicensingSettings? _settings;
	private readonly HttpClient _http;
	private readonly ISecretStore _store;
	private readonly TimeProvider _time;
	private readonly string? _device;
	private readonly EntitlementVerifier? _verifier;
	private readonly object _gate = new();
	private string? _token;
	private int _generation;
	private Task? _refreshing;

	private LicenseState _state;
	private Entitlement? _current;

	public LicenseRuntime(LicensingSettings? settings, HttpClient http, ISecretStore store, TimeProvider time, string? deviceHash = null)
	{
		// Plain http is allowed only for a loopback service address.
		if (settings is not null && settings.ServiceUrl.Scheme != Uri.UriSchemeHttps &&
			(settings.ServiceUrl.Scheme != Uri.UriSchemeHttp || !settings.ServiceUrl.IsLoopback))
			throw new ArgumentException("The service address must use https.", nameof(settings));

		_settings = settings;
		_http = http;
		_store = store;
		_time = time;
		_device = deviceHash;
		_verifier = settings is null ? null : new EntitlementVerifier(settings.EntitlementKeys, settings.Issuer);
		_state = settings is null ? LicenseState.Unconfigured : LicenseState.SignedOut;
	}

	public LicenseState State { get { lock (_gate) return _state; } }

	public Entitlement? Current { get { lock (_gate) return _current; } }

	/// <summary>Effective access right now.</summary>
	public EffectiveAccess Access => EntitlementPolicy.Evaluate(Current, _time.GetUtcNow());

	public event Action? Changed;

	/// <summary>
	/// Loads the cached entitlement for an immediate effective plan. Expired or invalid cache content
	/// falls back to signed out without throwing, preserving startup independence from the network.
	/// </summary>
	public void LoadCached()
	{
		if (_settings is null || _verifier is null) return;
		Entitlement? cached = null;
		var token = _store.Get(EntitlementName);
		if (token is not null)
		{
			try { cached = _verifier.VerifyCached(token, _time.GetUtcNow(), _device); }
			catch (LicenseException) { _store.Set(EntitlementName, string.Empty); token = null; }
		}

		lock (_gate)
		{
			_current = cached;
			_token = cached is null ? null : token;
			// No refresh token means SignedOut. A refresh token without a valid cached entitlement
			// means Expired. Both present means SignedIn.
			_state = _store.Get(RefreshName) is null ? LicenseState.SignedOut : cached is null ? LicenseState.Expired : LicenseState.SignedIn;
		}
		Changed?.Invoke();
	}

	/// <summary>
	/// Deletes the account at the server and then signs out locally.
	/// Returns false when the server refused; the caller falls back to a local sign-out.
	/// </summary>
	public async Task<bool> DeleteAccountAsync(CancellationToken cancellationToken)
	{
		var refresh = _store.Get(RefreshName);
		if (_settings is null || refresh is null) return false;
		try
		{
			await EnsureFreshAsync(cancellationToken).ConfigureAwait(false);
			// Read again: the refresh may have spent the token read above.
			refresh = _store.Get(RefreshName);
			string? bearer;
			lock (_gate) bearer = _token;
			if (bearer is null) return false;

			using var response = await PostAsync("v1/account/delete", new { refreshToken = refresh }, bearer, cancellationToken).ConfigureAwait(false);
			// Only 204 counts as deleted. Local state is cleared only after that.
			if (response.StatusCode != HttpStatusCode.NoContent) return false;
		}
		catch (Exception error) when (IsRecoverable(error)) { return false; }

		SignOut();
		return true;
	}

	public void SignOut()
	{
		lock (_gate)
		{
			// Bumping the generation invalidates every sign-in, refresh or redeem that captured
			// the old value. Their late results are dropped instead of restoring a session after
			// sign-out.
			_generation++;
			_store.Set(RefreshName, string.Empty);
			_store.Set(EntitlementName, string.Empty);
			_token = null;
			_current = null;
			_state = _settings is null ? LicenseState.Unconfigured : LicenseState.SignedOut;
		}
		Changed?.Invoke();
	}

	/// <summary>
	/// Creates the browser + loopback flow. The returned URL carries a code challenge
	/// generated here; the listener accepts one well-formed callback before its absolute deadline.
	/// </summary>
	public SignInAttempt StartSignIn(CancellationToken cancellationToken)
	{
		var settings = _settings ?? throw new InvalidOperationException("Licensing is not configured.");

		// Port 0 lets the OS choose a free ephemeral loopback port, which is then placed in the
		// sign-in URL.
		var listener = new TcpListener(IPAddress.Loopback, 0) { ExclusiveAddressUse = true };
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;

		var verifier = RandomToken(32);
		var state = RandomToken(24);
		// PKCE S256: the challenge is the base64url SHA-256 of the ASCII verifier. 32 random bytes
		// give a 43-character verifier, and 24 bytes give a 32-character state.
		var challenge = Base64Url.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
		var url = new Uri(settings.ServiceUrl, $"v1/auth/start?port={port}&state={state}&challenge={challenge}");
		// Captured now so that a sign-out while the browser is open discards this attempt's
		// session.
		var generation = Generation();

		var pending = Task.Run(() => AwaitCallbackAsync(listener, port, state, verifier, generation, cancellationToken));
		return new SignInAttempt(url, pending);
	}

	private async Task<bool> AwaitCallbackAsync(TcpListener listener, int port, string state, string verifier, int generation, CancellationToken cancellationToken)
	{
		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		deadline.CancelAfter(SignInTimeout);
		// Stopping the listener on the deadline ends a pending accept.
		using var request = deadline.Token.Register(listener.Stop);
		try
		{
			while (!deadline.IsCancellationRequested)
			{
				TcpClient client;
				try { client = await listener.AcceptTcpClientAsync(deadline.Token).ConfigureAwait(false); }
				catch (OperationCanceledException)
				{
					// Distinguishes the caller's cancellation, which returns false, from the
					// 3-minute deadline, which throws and is then caught below as false.
					if (cancellationToken.IsCancellationRequested) return false;
					throw new TimeoutException("The service browser expired.");
				}
				using (client)
				{
					// Socket timeouts and the linked token cap each connection at 2 s, so a silent
					// client cannot hold the single accept loop.
					client.Client.SendTimeout = (int)ConnectionTimeout.TotalMilliseconds;
					client.Client.ReceiveTimeout = (int)ConnectionTimeout.TotalMilliseconds;
					using var timeout = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
					timeout.CancelAfter(ConnectionTimeout);
					NetworkStream stream;
					string? code;
					try
					{
						stream = client.GetStream();
						code = await ReadCallbackAsync(stream, port, state, timeout.Token).ConfigureAwait(false);
					}
					catch (Exception error) when (IsRecoverable(error))
					{
						// One stalled, slow-loris, malformed or disconnected local request must not
						// consume the legitimate browser callback. Only accepted callbacks close the
						// listener below.
						continue;
					}
					// A wrong request is answered where it still listens, and the loop keeps waiting
					// for the real callback.
					if (code is null)
					{
						try { await RespondAsync(stream, HttpStatusCode.BadRequest, "The Bot Repository callback was invalid.", timeout.Token).ConfigureAwait(false); }
						catch (Exception error) when (IsRecoverable(error)) { }
						continue;
					}
					// The listener stops before the exchange, so no second callback can be
					// accepted once a code is taken.
					listener.Stop();
					// The exchange and its answer have what is left of the sign-in's deadline, not the
					// 2 s that reading the callback had.
					var success = await ExchangeAsync(code, verifier, generation, deadline.Token).ConfigureAwait(false);
					await RespondAsync(stream, success ? HttpStatusCode.OK : HttpStatusCode.BadRequest,
						success ? "You can close this tab and return to the Loader." : "Sign-in expired or could not be completed.", deadline.Token).ConfigureAwait(false);
					return success;
				}
			}
			throw new TimeoutException("The service browser expired.");
		}
		catch (Exception error) when (IsRecoverable(error)) { return false; }
		// Whatever ends the wait, the loopback port is closed.
		finally { listener.Stop(); }
	}

	private async Task<bool> ExchangeAsync(string code, string verifier, int generation, CancellationToken cancellationToken)
	{
		try
		{
			using var response = await PostAsync("v1/auth/token", new { code, verifier, device = _device }, null, cancellationToken).ConfigureAwait(false);
			return response.IsSuccessStatusCode && await AcceptSessionAsync(response, generation, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception error) when (IsRecoverable(error)) { return false; }
	}

	/// <summary>
	/// Reads one request head from the loopback connection and returns its code when it is a
	/// GET of /callback addressed to this port and carrying the expected state; otherwise null.
	/// </summary>
	private static async Task<string?> ReadCallbackAsync(NetworkStream stream, int port, string state, CancellationToken cancellationToken)
	{
		// The request head is capped at 8 KiB. Reading stops at the blank line, at end of stream
		// or when the buffer is full, and a truncated head fails the checks below.
		var buffer = new byte[8192];
		var length = 0;
		while (length < buffer.Length)
		{
			var read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken).ConfigureAwait(false);
			if (read == 0) break;
			length += read;
			if (Encoding.ASCII.GetString(buffer, 0, length).Contains("\r\n\r\n", StringComparison.Ordinal)) break;
		}

		var lines = Encoding.ASCII.GetString(buffer, 0, length).Split("\r\n");
		var requestLine = lines[0].Split(' ');
		var hostMatches = lines.Skip(1).Any(line => line.Equals($"Host: 127.0.0.1:{port}", StringComparison.OrdinalIgnoreCase));
		if (requestLine.Length != 3 || requestLine[0] != "GET" || !hostMatches ||
			!Uri.TryCreate("http://127.0.0.1" + requestLine[1], UriKind.Absolute, out var uri) || uri.AbsolutePath != "/callback")
			return null;

		var query = HttpUtility.ParseQueryString(uri.Query);
		var returnedState = query["state"];
		var code = query["code"];
		// The code must be 1 to 512 characters long. State is compared in fixed time.
		return returnedState is not null && code is { Length: > 0 and <= 512 } &&
			CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(returnedState), Encoding.UTF8.GetBytes(state))
			? code : null;
	}

	private static async Task RespondAsync(NetworkStream stream, HttpStatusCode status, string text, CancellationToken cancellationToken)
	{
		var body = Encoding.UTF8.GetBytes(text);
		// The reason phrase is the enum name, e.g. "400 BadRequest". Content-Length counts UTF-8
		// bytes, not characters.
		var head = $"HTTP/1.1 {(int)status} {status}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n";
		await stream.WriteAsync(Encoding.ASCII.GetBytes(head), cancellationToken).ConfigureAwait(false);
		await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Concurrent refreshes join the same in-flight rotation, so one single-use refresh token is
	/// never spent twice.
	/// </summary>
	public Task RefreshAsync(CancellationToken cancellationToken)
	{
		lock (_gate)
		{
			// The first caller's token governs the shared rotation. A later caller joining it
			// cannot cancel it separately.
			_refreshing ??= RefreshOnceAsync(cancellationToken);
			return _refreshing;
		}
	}

	private async Task RefreshOnceAsync(CancellationToken cancellationToken)
	{
		// Task.Yield also guarantees RefreshAsync stores this task before the finally below can
		// clear it. Monitor locks are re-entrant, so a synchronous return (no refresh token) would
		// otherwise clear _refreshing inside the lock, and then ??= would keep the finished task.
		// Every later refresh would join it and never reach the service.
		try
		{
			// Forcing continuations onto the thread pool keeps the caller's context free.
			await Task.Yield();
			await RefreshCoreAsync(cancellationToken).ConfigureAwait(false);
		}
		finally
		{
			lock (_gate) _refreshing = null;
		}
	}

	private async Task RefreshCoreAsync(CancellationToken cancellationToken)
	{
		var refresh = _store.Get(RefreshName);
		if (_settings is null || refresh is null) return;
		var generation = Generation();

		try
		{
			using var response = await PostAsync("v1/auth/refresh", new { refreshToken = refresh, device = _device }, null, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.Unauthorized)
			{
				if (Generation() == generation) SignOut(); // bound to this session, never a later one
				return;
			}
			if (!response.IsSuccessStatusCode) { GoOffline(); return; }
			await AcceptSessionAsync(response, generation, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception error) when (IsRecoverable(error))
		{
			GoOffline();
		}
	}

	public async Task<RedeemResult> RedeemAsync(string key, CancellationToken cancellationToken)
	{
		if (_settings is null || _store.Get(RefreshName) is null) return RedeemResult.SignedOut;
		try
		{
			await EnsureFreshAsync(cancellationToken).ConfigureAwait(false);
			var generation = Generation();
			string? bearer;
			lock (_gate) bearer = _token;
			if (bearer is null) return RedeemResult.SignedOut;

			using var response = await PostAsync("v1/licenses/redeem", new { key }, bearer, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.Conflict) return RedeemResult.PlanNotRaised;
			if (response.StatusCode == HttpStatusCode.BadRequest) return RedeemResult.InvalidKey;
			if (!response.IsSuccessStatusCode) return RedeemResult.Failed;

			using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
			var token = document.RootElement.GetProperty("entitlement").GetString() ?? string.Empty;
			// _verifier is non-null here because _settings was checked above.
			return Accept(_verifier!.Verify(token, _time.GetUtcNow(), _device), token, generation) ? RedeemResult.Redeemed : RedeemResult.Failed;
		}
		catch (Exception error) when (IsRecoverable(error)) { return RedeemResult.Failed; }
	}

	/// <summary>
	/// Asks whether something newer exists for this account and channel. The offer is decided here,
	/// against the plan the service just verified.
	/// </summary>
	public async Task<UpdateOffer?> CheckForUpdateAsync(SemVer running, UpdateGate gate, CancellationToken cancellationToken, string? channel = null)
	{
		var settings = _settings ?? throw new InvalidOperationException("Licensing is not configured.");
		await EnsureFreshAsync(cancellationToken).ConfigureAwait(false);

		string? bearer;
		Entitlement? entitlement;
		lock (_gate) { bearer = _token; entitlement = _current; }
		if (bearer is null || entitlement is null) throw new InvalidOperationException("Sign in to check for updates.");

		using var request = new HttpRequestMessage(HttpMethod.Get,
			new Uri(settings.ServiceUrl, $"v1/manifest?arch={settings.Architecture}&channel={channel ?? settings.Channel}"));
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
		using var response = await SendCheckedAsync(request, cancellationToken).ConfigureAwait(false);
		if (response.StatusCode == HttpStatusCode.NotFound) return null;
		response.EnsureSuccessStatusCode();

		var verifier = new ManifestVerifier(settings.ManifestKeys);
		var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
		// The manifest must match the plan verified just now and the same architecture and channel
		// that were requested.
		var manifest = verifier.Verify(json, _time.GetUtcNow(), entitlement.Plan, settings.Architecture, channel ?? settings.Channel);
		return new UpdateOffer(gate.Decide(manifest, running), manifest);
	}

	/// <summary>
	/// Fetches one signed, authorised data pack. Null means "none for this account" — a
	/// valid answer, not a failure.
	/// </summary>
	public async Task<VerifiedPack?> FetchPackAsync(string name, CancellationToken cancellationToken)
	{
		// One recovery: a WrongPlan failure refreshes the entitlement and retries the whole fetch once.
		var attempt = 0;
		// Only the first WrongPlan failure refreshes and retries. A second one, or any other
		// exception, propagates.
		while (true)
		{
			try { return await FetchPackOnceAsync(name, cancellationToken).ConfigureAwait(false); }
			catch (LicenseException error) when (error.Failure == LicenseFailure.WrongPlan && attempt == 0)
			{
				await RefreshAsync(cancellationToken).ConfigureAwait(false);
			}
			attempt++;
		}
	}

	private async Task<VerifiedPack?> FetchPackOnceAsync(string name, CancellationToken cancellationToken)
	{
		var settings = _settings ?? throw new InvalidOperationException("Licensing is not configured.");
		await EnsureFreshAsync(cancellationToken).ConfigureAwait(false);

		string? bearer;
		Entitlement? entitlement;
		lock (_gate) { bearer = _token; entitlement = _current; }
		if (bearer is null || entitlement is null) throw new InvalidOperationException("Sign in to fetch data packs.");

		using var request = new HttpRequestMessage(HttpMethod.Get,
			new Uri(settings.ServiceUrl, $"v1/packs/{Uri.EscapeDataString(name)}"));
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
		using var response = await SendCheckedAsync(request, cancellationToken).ConfigureAwait(false);
		// A 403 is treated like 404: no pack for this account.
		if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Forbidden) return null;
		response.EnsureSuccessStatusCode();

		var verifier = new PackVerifier(settings.ManifestKeys);
		var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
		return verifier.Verify(json, _time.GetUtcNow(), name, entitlement.Plan, entitlement.Capabilities);
	}

	/// <summary>
	/// Requests a seat for this client. The outcome carries the lease length so the caller can
	/// track expiry locally. Any failure except an explicit refusal returns Unavailable rather than
	/// a reading of the seat count. Only Granted permits a worker start.
	/// </summary>
	public async Task<SeatOutcome> AcquireSeatAsync(string clientKey, CancellationToken cancellationToken)
	{
		var unavailable = new SeatOutcome(SeatResult.Unavailable, null, 0);
		var settings = _settings;
		if (settings is null) return unavailable;
		try
		{
			using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			bounded.CancelAfter(SeatTimeout);
			// The shared refresh runs with CancellationToken.None so this seat's 8 s budget cannot
			// cancel a rotation other callers have joined. WaitAsync only bounds how long this
			// call waits.
			var refresh = EnsureFreshAsync(CancellationToken.None);
			// Observes a fault on a refresh this call may abandon, so it is not left as an
			// unobserved task exception.
			_ = refresh.ContinueWith(task => task.Exception, CancellationToken.None,
				TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
			await refresh.WaitAsync(bounded.Token).ConfigureAwait(false);
			string? bearer;
			lock (_gate) bearer = _token;
			if (bearer is null) return unavailable;

			using var request = new HttpRequestMessage(HttpMethod.Post,
				new Uri(settings.ServiceUrl, "v1/seats/leases"));
			request.Content = JsonContent.Create(new { clientKey });
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
			using var response = await SendCheckedAsync(request, bounded.Token).ConfigureAwait(false);
			if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Conflict)
				return unavailable;

			using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(bounded.Token).ConfigureAwait(false));
			var seats = document.RootElement.TryGetProperty("seats", out var seatsElement)
				&& seatsElement.ValueKind == JsonValueKind.Number ? seatsElement.GetInt32() : (int?)null;
			if (response.StatusCode == HttpStatusCode.Conflict) return new(SeatResult.Full, seats, 0);
			var lease = document.RootElement.TryGetProperty("leaseSeconds", out var leaseElement)
				&& leaseElement.ValueKind == JsonValueKind.Number ? leaseElement.GetInt32() : 0;
			return new(SeatResult.Granted, seats, lease);
		}
		catch (Exception error) when (!cancellationToken.IsCancellationRequested)
		{
			LoaderLog.Info("seats.unavailable", new { failure = error.GetType().Name });
			return unavailable;
		}
	}

	public async Task ReleaseSeatAsync(string clientKey, CancellationToken cancellationToken)
	{
		var settings = _settings;
		if (settings is null) return;
		string? bearer;
		lock (_gate) bearer = _token;
		if (bearer is null) return;
		using var request = new HttpRequestMessage(HttpMethod.Delete,
			new Uri(settings.ServiceUrl, "v1/seats/leases/" + Uri.EscapeDataString(clientKey)));
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
		using var response = await SendCheckedAsync(request, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Downloads and verifies an update through the authorised read. Only ever called on an
	/// offer the caller chose to apply, which the check above produced.
	/// </summary>
	public Task<string> DownloadAsync(UpdateOffer offer, string stagingDirectory, CancellationToken cancellationToken)
	{
		var settings = _settings ?? throw new InvalidOperationException("Licensing is not configured.");
		string? bearer;
		lock (_gate) bearer = _token;
		return bearer is null
			? throw new InvalidOperationException("Sign in to download updates.")
			: UpdateDownloader.DownloadAsync(_http, settings.ServiceUrl, offer.Manifest, bearer, stagingDirectory, cancellationToken);
	}

	/// <summary>
	/// Service/cryptographic failures are recoverable here.
	/// </summary>
	private static bool IsRecoverable(Exception error) => error is
		HttpRequestException or OperationCanceledException or IOException or TimeoutException or LicenseException or JsonException or
		KeyNotFoundException or InvalidOperationException or FormatException or ArgumentException;

	private int Generation() { lock (_gate) return _generation; }

	/// <summary>
	/// Returns this install's seat secret, creating and storing one on first use.
	/// </summary>
	public string? SeatInstallSecret()
	{
		lock (_gate)
		{
			var existing = _store.Get(SeatInstallName);
			if (string.IsNullOrEmpty(existing))
			{
				// 32 random bytes encode to 43 base64url characters. The lock keeps two first
				// callers from storing different secrets.
				existing = Base64Url.Encode(RandomNumberGenerator.GetBytes(32));
				_store.Set(SeatInstallName, existing);
			}
			return existing;
		}
	}

	private async Task EnsureFreshAsync(CancellationToken cancellationToken)
	{
		var entitlement = Current;
		// Refreshes when there is no entitlement or fewer than 5 minutes remain. For example,
		// expiry at 12:04 with the time now 12:00 leaves 4 minutes, so it refreshes.
		if (entitlement is null || entitlement.ExpiresAt - _time.GetUtcNow() < TimeSpan.FromMinutes(5))
			await RefreshAsync(cancellationToken).ConfigureAwait(false);
	}

	private async Task<bool> AcceptSessionAsync(HttpResponseMessage response, int generation, CancellationToken cancellationToken)
	{
		using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
		var entitlement = document.RootElement.GetProperty("entitlement").GetString() ?? string.Empty;
		var refresh = document.RootElement.GetProperty("refreshToken").GetString() ?? string.Empty;
		lock (_gate)
		{
			if (_generation != generation) return false;
			// The new refresh token is stored before the entitlement is verified, because this
			// exchange has already spent the previous one. The generation check keeps a sign-out
			// that raced the request from being undone.
			_store.Set(RefreshName, refresh);
		}
		return Accept(_verifier!.Verify(entitlement, _time.GetUtcNow(), _device), entitlement, generation);
	}

	private bool Accept(Entitlement entitlement, string token, int generation)
	{
		lock (_gate)
		{
			// Checked again because a sign-out may land between AcceptSessionAsync storing the
			// refresh token and this call.
			if (_generation != generation) return false;
			_store.Set(EntitlementName, token);
			// The bearer used for every authorised request is the signed entitlement token itself,
			// not a separate access token.
			_token = token;
			_current = entitlement;
			_state = LicenseState.SignedIn;
		}
		// Raised outside the lock so handlers never run while _gate is held.
		Changed?.Invoke();
		return true;
	}

	private void GoOffline()
	{
		var changed = false;
		lock (_gate)
		{
			// Only a signed-in session holding an entitlement moves to Offline. Expired and
			// SignedOut states are left unchanged.
			if (_current is not null && _state == LicenseState.SignedIn) { _state = LicenseState.Offline; changed = true; }
		}
		if (changed) Changed?.Invoke();
	}

	private Task<HttpResponseMessage> PostAsync(string path, object body, string? bearer, CancellationToken cancellationToken)
	{
		var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_settings!.ServiceUrl, path)) { Content = JsonContent.Create(body) };
		if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
		return SendCheckedAsync(request, cancellationToken);
	}

	/// <summary>Last-hop defence: a bearer or seat request must reach only the configured
	/// authority. A redirect response, or one whose final URL left the configured host, is released
	/// immediately and fails.</summary>
	private async Task<HttpResponseMessage> SendCheckedAsync(HttpRequestMessage request, CancellationToken cancellationToken)
	{
		var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
		// Any 3xx fails, as does a final URI on another host. Only the host is compared, not the
		// scheme or port.
		if ((int)response.StatusCode is < 300 or >= 400)
		{
			var final = response.RequestMessage?.RequestUri;
			if (final is null || final.Host == _settings!.ServiceUrl.Host) return response;
		}
		response.Dispose();
		throw new HttpRequestException("The service redirected the request.");
	}

	private static string RandomToken(int bytes) => Base64Url.Encode(RandomNumberGenerator.GetBytes(bytes));
}
