// Stands in for the game maker's account service (Gameforge's sign-in web service), which is not
// rebuilt: it signs e-mails and passwords in against a plain JSON accounts file on this machine
// (sample: gameforge-accounts.json beside it), issues session tokens it accepts until they expire,
// lists the account's game accounts and issues one-time login codes. Nothing goes over a network.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using SolnoRio.Loader.Core.Accounts;

namespace SolnoRio.Stubs;

public sealed class AccountServiceStandIn : IGameforgeAccounts
{
    public static readonly TimeSpan DefaultSessionLifetime = TimeSpan.FromHours(1);

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    private readonly string _accountsFile;
    private readonly TimeProvider _time;
    private readonly TimeSpan _lifetime;
    // Token -> the account's e-mail and when the session ends.
    private readonly ConcurrentDictionary<string, (string Email, DateTimeOffset Ends)> _sessions = new(StringComparer.Ordinal);

    public AccountServiceStandIn(string accountsFile, TimeProvider time, TimeSpan? sessionLifetime = null)
    {
        _accountsFile = accountsFile; _time = time; _lifetime = sessionLifetime ?? DefaultSessionLifetime;
    }

    public Task<GameforgeResult<GameforgeToken>> AuthenticateAsync(
        GameforgeIdentity identity, string email, GameforgePassword password, CancellationToken cancellation)
    {
        if (!TryReadAccounts(out var accounts)) return Answer(GameforgeResult<GameforgeToken>.Fail(GameforgeFailure.GameforgeUnreachable));
        var account = accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
        if (account is null || account.Password != password.Reveal())
            return Answer(GameforgeResult<GameforgeToken>.Fail(GameforgeFailure.WrongCredentials));
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _sessions[token] = (account.Email, _time.GetUtcNow() + _lifetime);
        return Answer(GameforgeResult<GameforgeToken>.Ok(new GameforgeToken(token)));
    }

    public Task<GameforgeResult<IReadOnlyList<GameAccount>>> ListGameAccountsAsync(
        GameforgeIdentity identity, GameforgeToken token, CancellationToken cancellation)
    {
        var account = SessionAccount(token, out var failure);
        return Answer(account is null
            ? GameforgeResult<IReadOnlyList<GameAccount>>.Fail(failure)
            : GameforgeResult<IReadOnlyList<GameAccount>>.Ok(account.GameAccounts));
    }

    public Task<GameforgeResult<LoginCode>> RequestLoginCodeAsync(
        GameforgeIdentity identity, GameforgeToken token, GameAccount account, CancellationToken cancellation)
    {
        var owner = SessionAccount(token, out var failure);
        if (owner is null) return Answer(GameforgeResult<LoginCode>.Fail(failure));
        // A game account of another account is not one this session may start.
        if (!owner.GameAccounts.Any(a => a.Id == account.Id))
            return Answer(GameforgeResult<LoginCode>.Fail(GameforgeFailure.UnexpectedResponse));
        return Answer(GameforgeResult<LoginCode>.Ok(new LoginCode(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)))));
    }

    // The account whose session the token holds; an unknown or ended session is SessionExpired.
    private Account? SessionAccount(GameforgeToken token, out GameforgeFailure failure)
    {
        failure = GameforgeFailure.SessionExpired;
        if (!_sessions.TryGetValue(token.Reveal(), out var session)) return null;
        if (_time.GetUtcNow() >= session.Ends)
        {
            _sessions.TryRemove(token.Reveal(), out _);
            return null;
        }
        if (!TryReadAccounts(out var accounts))
        {
            failure = GameforgeFailure.GameforgeUnreachable;
            return null;
        }
        return accounts.FirstOrDefault(a => string.Equals(a.Email, session.Email, StringComparison.OrdinalIgnoreCase));
    }

    // Read on every call, so an edited file counts at once; a missing or broken file is an unreachable service.
    private bool TryReadAccounts(out List<Account> accounts)
    {
        try
        {
            accounts = JsonSerializer.Deserialize<AccountsFile>(File.ReadAllText(_accountsFile), Options)?.Accounts ?? [];
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            accounts = [];
            return false;
        }
    }

    private static Task<GameforgeResult<T>> Answer<T>(GameforgeResult<T> result) => Task.FromResult(result);

    private sealed record AccountsFile(List<Account> Accounts);

    private sealed record Account(string Email, string Password, List<GameAccount> GameAccounts);
}
