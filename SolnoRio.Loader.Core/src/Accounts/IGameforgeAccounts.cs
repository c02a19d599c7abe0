namespace SolnoRio.Loader.Core.Accounts;

// Gameforge's account service: e-mail and password for a session token, the
// account's game accounts, and a one-time login code for a game client. An
// unreachable service answers GameforgeUnreachable, a reply failing its integrity
// check ReplyTampered, an expired token SessionExpired, a bad password WrongCredentials.
public interface IGameforgeAccounts
{
    Task<GameforgeResult<GameforgeToken>> AuthenticateAsync(
        GameforgeIdentity identity, string email, GameforgePassword password, CancellationToken cancellation);

    Task<GameforgeResult<IReadOnlyList<GameAccount>>> ListGameAccountsAsync(
        GameforgeIdentity identity, GameforgeToken token, CancellationToken cancellation);

    Task<GameforgeResult<LoginCode>> RequestLoginCodeAsync(
        GameforgeIdentity identity, GameforgeToken token, GameAccount account, CancellationToken cancellation);
}
