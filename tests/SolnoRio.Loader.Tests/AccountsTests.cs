/*
 * Tests of the Gameforge sign-in flow, driving GameforgeSignIn and its vault against the
 * file-backed AccountServiceStandIn through a Watched wrapper and a hand-moved Clock. Each test
 * instance gets its own temp accounts file with one account owning the game accounts "main" and
 * "alt", an in-memory secret store, and a sign-in wired from them in the constructor. Watched
 * records each service call by name ("auth", "list", "code") and can hold a call open, force a
 * failure or throw. Tests can therefore check both results and which requests reached the service.
 * Time moves only through Clock.Advance, so session expiry and the pacing gap are crossed exactly.
 */
using System.Text.Json;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.Accounts;
using SolnoRio.Stubs;
using Xunit;
using static SolnoRio.Loader.Core.Accounts.GameforgeFailure;
using static SolnoRio.Loader.Core.Accounts.SignInReason;

namespace SolnoRio.Loader.Tests;

public class AccountsTests
{
    /// <summary>
    /// Key is the prefix of the store entry for an account id, so the vault entry of account "a" is
    /// expected under "gameforge.signin.a".
    /// </summary>
    const string Email = "player@example.test", Password = "right horse", Key = "gameforge.signin.";
    static readonly TimeSpan Gap = GameforgeSignIn.DefaultMinimumGap, Lifetime = TimeSpan.FromMinutes(10);
    static readonly GameAccount Main = new("main", "Main");

    /// <summary>
    /// A fresh GUID per instance keeps tests from sharing or overwriting one accounts file.
    /// </summary>
    readonly string _file = Path.Combine(Path.GetTempPath(), $"gameforge-accounts-{Guid.NewGuid():N}.json");
    readonly Clock _clock = new();
    readonly MemorySecretStore _store = new();
    readonly Watched _service;
    readonly GameforgeSignIn _signIn;
    readonly GameforgeSignInVault _vault;

    public AccountsTests()
    {
        WriteAccounts(Password);
        _vault = new(_store);
        _service = new(new AccountServiceStandIn(_file, _clock, Lifetime));
        // The vault and the wrapped service must exist before the sign-in that takes them. The
        // identity ("install-1", "en-GB") is passed through to each service call.
        _signIn = new(_service, _vault, new("install-1", "en-GB"), _clock);
    }

    void WriteAccounts(string password) => File.WriteAllText(_file, JsonSerializer.Serialize(new
    {
        accounts = new[] { new { email = Email, password, gameAccounts = new[] { Main, new GameAccount("alt", "Alt") } } },
    }));

    /// <summary>
    /// remember defaults to false, so unless a test asks, the vault is expected to keep no
    /// password.
    /// </summary>
    static GameforgeCredentials Typed(string password, bool remember = false, string email = Email) => new(email, new(password), remember);

    /// <summary>
    /// Automatic attempts carry null credentials; passing credentials with Automatic throws
    /// ArgumentException, as checked further down.
    /// </summary>
    Task<GameforgeResult<IReadOnlyList<GameAccount>>> Auto(string id = "a") => _signIn.SignInAsync(id, Automatic, null, default);
    Task<GameforgeResult<IReadOnlyList<GameAccount>>> Player(string id = "a", bool remember = false) => _signIn.SignInAsync(id, SignInReason.Player, Typed(Password, remember), default);
    Task<GameforgeResult<LoginCode>> Code(SignInReason reason, string id = "a") => _signIn.RequestLoginCodeAsync(id, Main, reason, default);

    [Fact]
    public async Task PlayerSignInListsTheGameAccountsAndKeepsThePasswordOnlyWhenAsked()
    {
        // As the program builds it: the stand-in service over an accounts file, the vault over the store.
        var signIn = GameforgeStart.Create(_store, _file);

        var signedIn = await signIn.SignInAsync("a", SignInReason.Player, Typed(Password), default);
        Assert.True(signedIn.Succeeded);
        Assert.Equal(["main", "alt"], signedIn.Value.Select(a => a.Id));
        var saved = _vault.Read("a");
        Assert.Equal(Email, saved.Email);
        Assert.NotNull(saved.Token);
        Assert.Null(saved.Password);
        // The raw store text is checked as well as the vault's parsed view, so the password cannot
        // sit in some other field of the entry.
        Assert.DoesNotContain(Password, _store.Entries[Key + "a"]);

        Assert.True((await signIn.SignInAsync("b", SignInReason.Player, Typed(Password, remember: true), default)).Succeeded);
        Assert.Equal(Password, _vault.Read("b").Password.Reveal());

        Assert.Equal(WrongCredentials, (await signIn.SignInAsync("c", SignInReason.Player, Typed("wrong"), default)).Failure);
        // An empty e-mail is no account of the service's; an empty password cannot even be typed.
        Assert.Equal(WrongCredentials, (await signIn.SignInAsync("d", SignInReason.Player, Typed(Password, email: ""), default)).Failure);
        Assert.Throws<ArgumentException>(() => new GameforgePassword(""));
        // Failed sign-ins, wrong password or empty e-mail, must leave no store entry at all.
        Assert.Null(_store.Get(Key + "c"));
        Assert.Null(_store.Get(Key + "d"));
    }

    [Fact]
    public async Task TheAccountsPageSignsThePlayerInListsTheGameAccountsAndSignsOut()
    {
        // As the program joins them: the settings' accounts page over the sign-in.
        var settings = SettingsTests.Start();
        settings.JoinGameAccount(GameforgeStart.Create(_store, _file));
        var page = settings.Settings.Find("accounts");
        Task Press(string key) => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)page.Find("accounts." + key).ActionCommand!).ExecuteAsync(null);

        page.Find("accounts.gameEmail").TextValue = Email;
        await Press("gameSignIn");
        // With an e-mail but no password typed, the page shows the failure by its enum name.
        Assert.Equal("Not signed in: WrongCredentials.", page.Find("accounts.gameAccounts").TextValue);
        page.Find("accounts.gamePassword").TextValue = Password;
        await Press("gameSignIn");
        // After a successful sign-in the password box is emptied.
        Assert.Equal(("Main, Alt", ""), (page.Find("accounts.gameAccounts").TextValue, page.Find("accounts.gamePassword").TextValue));
        Assert.NotNull(_vault.Read(SettingsStart.GameAccountId)!.Token);
        await Press("gameSignOut");
        Assert.Null(_vault.Read(SettingsStart.GameAccountId));
    }

    [Fact]
    public async Task AutomaticSignInUsesTheSessionThenTheRememberedPasswordElseNeedsThePlayer()
    {
        // With no vault entry there is nothing to use, so the service is never asked (Calls stays
        // empty) and the result is NeedsPlayer.
        Assert.Equal(NeedsPlayer, (await Auto()).Failure);
        // NeedsPlayer paces automatic attempts but does not stop them.
        _clock.Advance(Gap);
        Assert.Equal(NeedsPlayer, (await Auto()).Failure);
        Assert.Empty(_service.Calls);

        await Player(remember: true);
        _clock.Advance(Gap);
        _service.Calls.Clear();
        // The remembered token is still inside Lifetime, so one "list" suffices and no "auth" is
        // made.
        Assert.True((await Auto()).Succeeded);
        Assert.Equal(["list"], _service.Calls);
        // Spaced: another automatic attempt inside the gap is refused without a request.
        Assert.Equal(Refused, (await Auto()).Failure);
        Assert.Single(_service.Calls);

        // The session ended: the token is dropped and the remembered password signs in.
        var token = _vault.Read("a").Token.Reveal();
        _clock.Advance(Lifetime);
        _service.Calls.Clear();
        Assert.True((await Auto()).Succeeded);
        Assert.Equal(["list", "auth", "list"], _service.Calls);
        Assert.NotEqual(token, _vault.Read("a").Token.Reveal());

        // A second attempt while one runs is refused at once.
        _clock.Advance(Gap);
        // Hold parks the first attempt inside the wrapper, so the player's attempt arrives while
        // one is in flight.
        _service.Hold = new();
        var first = Auto();
        Assert.Equal(Refused, (await Player()).Failure);
        _service.Hold.SetResult();
        Assert.True((await first).Succeeded);

        // The remembered password is refused: it leaves the vault, the e-mail stays, and the
        // failing account gets no more automatic attempts; the player's still runs.
        WriteAccounts("changed");
        _clock.Advance(Lifetime);
        // The changed file makes the remembered password fail. The test expects the token and
        // password gone from the vault, the e-mail kept, and the account refused for automatic
        // attempts even after Gap.
        Assert.Equal(WrongCredentials, (await Auto()).Failure);
        var left = _vault.Read("a");
        Assert.Equal(Email, left.Email);
        Assert.Null(left.Token);
        Assert.Null(left.Password);
        _clock.Advance(Gap);
        _service.Calls.Clear();
        Assert.Equal(Refused, (await Auto()).Failure);
        Assert.Empty(_service.Calls);
        Assert.Equal(WrongCredentials, (await Player()).Failure);
    }

    [Fact]
    public async Task TheLoginCodeComesWhileTheSessionHoldsAndAnExpiredOneDropsTheToken()
    {
        await Player(remember: true);
        var code = await Code(SignInReason.Player);
        Assert.True(code.Succeeded);
        Assert.NotEmpty(code.Value.Reveal());

        _clock.Advance(Lifetime);
        // The code request hits an expired session. The token is dropped but the remembered
        // password is kept.
        Assert.Equal(SessionExpired, (await Code(SignInReason.Player)).Failure);
        var saved = _vault.Read("a");
        Assert.Null(saved.Token);
        Assert.Equal(Password, saved.Password.Reveal());

        // Without a token no request is made.
        _service.Calls.Clear();
        // With no token left, SessionExpired comes back without any "code" request.
        Assert.Equal(SessionExpired, (await Code(SignInReason.Player)).Failure);
        Assert.Empty(_service.Calls);
    }

    [Fact]
    public async Task SignOutClearsTheEntryAndTheVaultNeverShowsASecret()
    {
        var signedIn = await Player(remember: true);
        _clock.Advance(TimeSpan.FromSeconds(1));
        await Auto();
        await _signIn.SignOutAsync("a", default);
        // Sign-out leaves the store entry as an empty string, which the vault reads as no entry.
        Assert.Equal("", _store.Entries[Key + "a"]);
        Assert.Null(_vault.Read("a"));
        // The state is reset too: the gap no longer refuses, the player is needed.
        Assert.Equal(NeedsPlayer, (await Auto()).Failure);

        // An unreadable entry reads as absent and is logged with its account.
        _store.Set(Key + "broken", "{not json");
        _store.Set(Key + "noEmail", """{"Email":"","Token":"t"}""");
        Assert.Null(_vault.Read("broken"));
        Assert.Null(_vault.Read("noEmail"));
        var logged = TestSetup.LogLines("gameforge.vault.unreadable").Select(l => l.GetProperty("fields").GetProperty("accountId").GetString());
        Assert.Contains("broken", logged);
        Assert.Contains("noEmail", logged);

        // Rejected ids: empty, a slash, a dot, a trailing newline and a 65-character id. Both Read
        // and Forget must throw for each.
        foreach (var bad in new[] { "", "a/b", "a.b", "a\n", new string('x', 65) })
        {
            Assert.Throws<ArgumentException>(() => _vault.Read(bad));
            Assert.Throws<ArgumentException>(() => _vault.Forget(bad));
        }
        await Assert.ThrowsAsync<ArgumentException>(() => _signIn.SignInAsync("../a", SignInReason.Player, Typed(Password), default));

        // No secret in ToString, JSON or the log.
        await Player("s", remember: true);
        var secrets = _vault.Read("s");
        var token = secrets.Token.Reveal();
        var code = (await Code(SignInReason.Player, "s")).Value;
        object[] shown = [Typed(Password, true), secrets, secrets.Token, secrets.Password, code, signedIn];
        var text = string.Join("\n", shown.Select(o => o.ToString() + JsonSerializer.Serialize(o)))
            + string.Join("\n", Directory.EnumerateFiles(TestSetup.LogFolder).Select(File.ReadAllText));
        Assert.DoesNotContain(Password, text);
        Assert.DoesNotContain(token, text);
        Assert.DoesNotContain(code.Reveal(), text);
        // Serialized credentials expose only RememberPassword; the e-mail and password are left
        // out.
        Assert.Equal("""{"RememberPassword":true}""", JsonSerializer.Serialize(Typed(Password, true)));
    }

    [Fact]
    public async Task PacingIsPerOperationAndOnlyForAutomaticAttempts()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => _signIn.SignInAsync("a", Automatic, Typed(Password), default));
        await Player(remember: true);
        // The player's sign-in stamps the gap for automatic ones, but not the login code's.
        Assert.Equal(Refused, (await Auto()).Failure);
        Assert.True((await Code(Automatic)).Succeeded);
        Assert.Equal(Refused, (await Code(Automatic)).Failure);
        Assert.True((await Code(SignInReason.Player)).Succeeded);
        // The boundary is exact: one tick short of Gap is refused, and exactly Gap is allowed.
        _clock.Advance(Gap - TimeSpan.FromTicks(1));
        Assert.Equal(Refused, (await Auto()).Failure);
        _clock.Advance(TimeSpan.FromTicks(1));
        Assert.True((await Auto()).Succeeded);

        // Signing out waits for the attempt in flight instead of being refused, then clears.
        _clock.Advance(Gap);
        _service.Hold = new();
        var attempt = Auto();
        var signOut = _signIn.SignOutAsync("a", default);
        // Sign-out does not finish while the held attempt runs. It waits for it rather than being
        // refused like a second sign-in.
        Assert.False(signOut.IsCompleted);
        _service.Hold.SetResult();
        Assert.True((await attempt).Succeeded);
        await signOut;
        Assert.Null(_vault.Read("a"));
    }

    [Fact]
    public async Task ThreeExpiriesInARowStopAutomaticAttemptsUntilASuccessProvesTheSession()
    {
        await Player(remember: true);
        _clock.Advance(Lifetime);
        // Two automatic code requests meet an expired session. The automatic sign-in between them
        // does not reset the count, so the third expiry makes the account refuse further automatic
        // attempts.
        Assert.Equal(SessionExpired, (await Code(Automatic)).Failure);
        _clock.Advance(Gap);
        Assert.Equal(SessionExpired, (await Code(Automatic)).Failure);
        // An automatic sign-in's success does not prove the session: the count stays at two.
        Assert.True((await Auto()).Succeeded);
        _clock.Advance(Lifetime);
        Assert.Equal(SessionExpired, (await Code(Automatic)).Failure);
        _clock.Advance(Gap);
        Assert.Equal(Refused, (await Code(Automatic)).Failure);
        Assert.Equal(Refused, (await Auto()).Failure);

        // The player's sign-in clears Failing and the count.
        Assert.True((await Player(remember: true)).Succeeded);
        _clock.Advance(Lifetime);
        Assert.Equal(SessionExpired, (await Code(Automatic)).Failure);
        _clock.Advance(Gap);
        Assert.Equal(SessionExpired, (await Code(Automatic)).Failure);
    }

    [Fact]
    public async Task ServiceFaultsMarkTheAccountFailingButCancellationDoesNot()
    {
        // The accounts file is gone: an unreachable service, which callers see as UnexpectedResponse.
        File.Delete(_file);
        Assert.Equal(UnexpectedResponse, (await Player()).Failure);
        _clock.Advance(Gap);
        Assert.Equal(Refused, (await Auto()).Failure);

        // A tampered reply to the token listing is returned as it is, without trying the password.
        WriteAccounts(Password);
        await Player("t", remember: true);
        _clock.Advance(Gap);
        _service.Answer = ReplyTampered;
        _service.Calls.Clear();
        Assert.Equal(UnexpectedResponse, (await Auto("t")).Failure);
        Assert.Equal(["list"], _service.Calls);
        _service.Answer = null;
        _clock.Advance(Gap);
        Assert.Equal(Refused, (await Auto("t")).Failure);

        // A thrown fault is passed on and stops automatic attempts; a cancelled attempt changes nothing.
        await Player("x", remember: true);
        await Player("y", remember: true);
        _clock.Advance(Gap);
        _service.Throw = true;
        // The thrown fault escapes to the caller and marks "x" as failing. The cancelled attempt
        // on "y" leaves it able to succeed later.
        await Assert.ThrowsAsync<HttpRequestException>(() => Auto("x"));
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        await Assert.ThrowsAsync<OperationCanceledException>(() => _signIn.SignInAsync("y", Automatic, null, cancelled.Token));
        _service.Throw = false;
        _clock.Advance(Gap);
        Assert.Equal(Refused, (await Auto("x")).Failure);
        Assert.True((await Auto("y")).Succeeded);
    }

    sealed class Clock : TimeProvider
    {
        /// <summary>
        /// A fixed start keeps every computed session end and gap reproducible.
        /// </summary>
        DateTimeOffset _now = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        public void Advance(TimeSpan by) => _now += by;
        public override DateTimeOffset GetUtcNow() => _now;
    }

    // The stand-in service, with its calls noted, and on demand held, answering a failure or throwing.
    sealed class Watched(IGameforgeAccounts inner) : IGameforgeAccounts
    {
        public List<string> Calls { get; } = [];
        public TaskCompletionSource? Hold;
        public GameforgeFailure? Answer;
        public bool Throw;

        /// <summary>
        /// Steps run in a fixed order: record the name, wait on Hold, check cancellation, throw,
        /// then fail or forward. So a cancelled or faulted call still appears in Calls.
        /// </summary>
        async Task<GameforgeResult<T>> Call<T>(string name, CancellationToken cancellation, Func<Task<GameforgeResult<T>>> next)
        {
            Calls.Add(name);
            if (Hold is { } hold) await hold.Task;
            cancellation.ThrowIfCancellationRequested();
            if (Throw) throw new HttpRequestException("down");
            return Answer is { } failure ? GameforgeResult<T>.Fail(failure) : await next();
        }

        public Task<GameforgeResult<GameforgeToken>> AuthenticateAsync(GameforgeIdentity identity, string email, GameforgePassword password, CancellationToken cancellation)
            => Call("auth", cancellation, () => inner.AuthenticateAsync(identity, email, password, cancellation));

        public Task<GameforgeResult<IReadOnlyList<GameAccount>>> ListGameAccountsAsync(GameforgeIdentity identity, GameforgeToken token, CancellationToken cancellation)
            => Call("list", cancellation, () => inner.ListGameAccountsAsync(identity, token, cancellation));

        public Task<GameforgeResult<LoginCode>> RequestLoginCodeAsync(GameforgeIdentity identity, GameforgeToken token, GameAccount account, CancellationToken cancellation)
            => Call("code", cancellation, () => inner.RequestLoginCodeAsync(identity, token, account, cancellation));
    }
}
