using System.Collections.Concurrent;

namespace SolnoRio.Loader.Core.Accounts;

// One sign-in per account at a time, however many callers ask at once. Automatic
// sign-ins are paced by a minimum gap and stop once the account is failing.
public sealed class GameforgeSignIn
{
    public static readonly TimeSpan DefaultMinimumGap = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Three expiries in a row mark the account failing. The count resets only on a success that
    /// proves the session.
    /// </summary>
    private const int ExpiredLimit = 3;

    private readonly TimeSpan _gap;
    /// <summary>
    /// Account ids compare case-sensitively. States are never removed; signing out resets one
    /// instead.
    /// </summary>
    private readonly ConcurrentDictionary<string, AccountState> _states = new(StringComparer.Ordinal);

    private IGameforgeAccounts _provider;
    private GameforgeSignInVault _vault;
    private GameforgeIdentity _identity;
    private TimeProvider _clock;

    public GameforgeSignIn(
        IGameforgeAccounts provider, GameforgeSignInVault vault, GameforgeIdentity identity,
        TimeProvider time, TimeSpan? minimumGap = null)
    {
        _provider = provider; _vault = vault; _identity = identity; _clock = time;
        _gap = minimumGap ?? DefaultMinimumGap;
    }

    // The typed pair is the account editor's, handed over once. Leaving it out is
    // the loader's own sign-in, answered from the vault alone, and answers
    // NeedsPlayer when that runs out. The reason says who is signing in - the
    // player or the loader itself.
    public Task<GameforgeResult<IReadOnlyList<GameAccount>>> SignInAsync(
        string accountId, SignInReason reason, GameforgeCredentials? typed, CancellationToken cancellation)
    {
        if (typed is not null && reason == SignInReason.Automatic)
            throw new ArgumentException("Only the player types credentials.", nameof(typed));
        return Run(accountId, reason, Operation.SignIn, state => SignInCoreAsync(accountId, state, typed, cancellation), cancellation);
    }

    public Task<GameforgeResult<LoginCode>> RequestLoginCodeAsync(
        string accountId, GameAccount account, SignInReason reason, CancellationToken cancellation)
        => Run(accountId, reason, Operation.LoginCode, _ => RequestLoginCodeCoreAsync(accountId, account, cancellation), cancellation);

    public async Task SignOutAsync(string accountId, CancellationToken cancellation)
    {
        // Signing out waits for the gate rather than being refused, so it runs after any attempt
        // in flight.
        var state = _states.GetOrAdd(accountId, _ => new());
        await state.Gate.WaitAsync(cancellation);
        try
        {
            _vault.Forget(accountId);
            state.Reset();
        }
        finally { state.Gate.Release(); }
    }

    private async Task<GameforgeResult<T>> Run<T>(
        string accountId, SignInReason reason, Operation operation, Func<AccountState, Task<GameforgeResult<T>>> attempt, CancellationToken cancellation)
    {
        var state = _states.GetOrAdd(accountId, _ => new());
        // Answered rather than queued: a second attempt while one runs is refused.
        if (!await state.Gate.WaitAsync(0, CancellationToken.None))
            return GameforgeResult<T>.Fail(GameforgeFailure.Refused);
        try
        {
            var now = _clock.GetUtcNow();
            // Only automatic attempts are paced or stopped by Failing; a player's attempt always
            // runs. The gap is per operation: with 30 s, an automatic sign-in 10 s after the last
            // one is refused while a login code may still be asked for.
            if (reason == SignInReason.Automatic && (state.Failing || now - state.LastAttempt[(int)operation] < _gap))
                return GameforgeResult<T>.Fail(GameforgeFailure.Refused);
            state.LastAttempt[(int)operation] = now;

            // Stamped before the request, so a failing one still counts against the gap.
            GameforgeResult<T> result;
            // An exception that is not down to cancellation marks the account failing, so
            // automatic retries stop. A cancelled attempt leaves the state as it was.
            try { result = await attempt(state); }
            catch (Exception) when (!cancellation.IsCancellationRequested)
            {
                state.Failing = true;
                throw;
            }
            // An automatic sign-in's success clears Failing but keeps the expiry count; only a
            // login code or a player's sign-in resets it.
            Record(state, result.Failure, successProvesSession: operation == Operation.LoginCode || reason == SignInReason.Player);
            LoaderLog.Info("gameforge.signin", new
            {
                accountId,
                reason = reason.ToString(),
                outcome = result.Failure?.ToString() ?? "ok",
            });
            return result;
        }
        finally { state.Gate.Release(); }
    }

    private static void Record(AccountState state, GameforgeFailure? failure, bool successProvesSession)
    {
        if (failure is GameforgeFailure.SessionExpired)
        {
            // The non-short-circuit | still counts the expiry when the account is already failing.
            state.Failing = state.Failing | ++state.ExpiredInARow >= ExpiredLimit;
            return;
        }
        switch (failure)
        {
            case null:
                state.Failing = false;
                if (successProvesSession) state.ExpiredInARow = 0;
                break;
            // NeedsPlayer changes nothing, so automatic attempts go on being paced, not stopped.
            case GameforgeFailure.NeedsPlayer:
                break;
            default:
                state.Failing = true;
                break;
        }
    }

    /// <summary>
    /// Unreachable and tampered replies reach callers as UnexpectedResponse, which Record treats as
    /// failing.
    /// </summary>
    private static GameforgeResult<T> FromService<T>(GameforgeResult<T> answer)
        => answer.Failure is GameforgeFailure.GameforgeUnreachable or GameforgeFailure.ReplyTampered
            ? GameforgeResult<T>.Fail(GameforgeFailure.UnexpectedResponse)
            : answer;

    private async Task<GameforgeResult<IReadOnlyList<GameAccount>>> SignInCoreAsync(
        string accountId, AccountState state, GameforgeCredentials? typed, CancellationToken cancellation)
    {
        var saved = _vault.Read(accountId);

        // A stored token signs in on its own.
        if (typed is null && saved?.Token is { } token)
        {
            var accounts = FromService(await _provider.ListGameAccountsAsync(_identity, token, cancellation));
            // Any other failure of the token listing is returned as it is, without trying a
            // password.
            if (!accounts.Succeeded && accounts.Failure == GameforgeFailure.SessionExpired)
            {
                // The expired token is dropped; a stored password is tried next.
                saved = new(saved.Email, null, saved.Password);
                _vault.Save(accountId, saved);
            }
            else return accounts;
        }

        string email; GameforgePassword password; bool remember;
        // Typed credentials are tried even after a stored password was rejected.
        if (typed is not null) (email, password, remember) = (typed.Email, typed.Password, typed.RememberPassword);
        // A stored password Gameforge rejected is not tried again.
        else if (saved?.Password is { } rememberedPassword && !state.StoredPasswordRejected)
            (email, password, remember) = (saved.Email, rememberedPassword, true);
        else return GameforgeResult<IReadOnlyList<GameAccount>>.Fail(GameforgeFailure.NeedsPlayer);

        var authentication = FromService(await _provider.AuthenticateAsync(_identity, email, password, cancellation));
        if (!authentication.Succeeded)
        {
            // The rejected stored password leaves the vault; the email stays.
            if (authentication.Failure == GameforgeFailure.WrongCredentials && typed is null)
            {
                state.StoredPasswordRejected = true;
                // The token is already gone on this path, so only the email is left.
                _vault.Save(accountId, new(email, null, null));
            }
            return GameforgeResult<IReadOnlyList<GameAccount>>.Fail(authentication.Failure!.Value);
        }
        state.StoredPasswordRejected = false;
        // Only an explicit choice stores the password: the vault never holds one the
        // player did not ask it to.
        _vault.Save(accountId, new(email, authentication.Value, remember ? password : null));
        return FromService(await _provider.ListGameAccountsAsync(_identity, authentication.Value, cancellation));
    }

    private async Task<GameforgeResult<LoginCode>> RequestLoginCodeCoreAsync(string accountId, GameAccount account, CancellationToken cancellation)
    {
        var saved = _vault.Read(accountId);
        // No stored token answers SessionExpired without a request.
        if (saved?.Token is not { } token) return GameforgeResult<LoginCode>.Fail(GameforgeFailure.SessionExpired);
        var result = FromService(await _provider.RequestLoginCodeAsync(_identity, token, account, cancellation));
        // An expired session drops the token and keeps the password.
        if (result.Failure == GameforgeFailure.SessionExpired) _vault.Save(accountId, new(saved.Email, null, saved.Password));
        return result;
    }

    private sealed class AccountState
    {
        public bool Failing { get; set; }
        public int ExpiredInARow { get; set; }
        public bool StoredPasswordRejected { get; set; }

        /// <summary>
        /// The gate is kept, so a caller holding it still releases the same semaphore.
        /// </summary>
        public void Reset()
        {
            Failing = false;
            ExpiredInARow = 0;
            StoredPasswordRejected = false;
            Array.Fill(LastAttempt, DateTimeOffset.MinValue);
        }

        public SemaphoreSlim Gate { get; } = new(1, 1);

        // One stamp per operation: sign-in and login code.
        public DateTimeOffset[] LastAttempt { get; } = [DateTimeOffset.MinValue, DateTimeOffset.MinValue];
    }

    // The values index LastAttempt.
    private enum Operation { SignIn = 0, LoginCode = 1 }
}
