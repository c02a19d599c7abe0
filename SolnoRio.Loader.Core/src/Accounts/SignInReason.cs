namespace SolnoRio.Loader.Core.Accounts;

// Who is signing in: the loader itself or the player.
public enum SignInReason
{
    Automatic,
    Player,
}
