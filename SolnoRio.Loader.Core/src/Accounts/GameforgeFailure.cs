namespace SolnoRio.Loader.Core.Accounts;

// Why a sign-in or a login code did not come back.
public enum GameforgeFailure
{
    // Another attempt runs, or an automatic one is paced or stopped.
    Refused,
    // Nothing stored signs in; the player must type the credentials.
    NeedsPlayer,
    SessionExpired,
    WrongCredentials,
    GameforgeUnreachable,
    ReplyTampered,
    UnexpectedResponse,
}
