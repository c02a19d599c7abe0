using System.Text.RegularExpressions;

namespace SolnoRio.Loader.Core.Accounts;

// What player sign-in knows - the email, the session token and, when asked, the
// password - kept in the secret store between client runs and between restarts.
// Forgetting writes an empty secret over the entry rather than deleting it.
public sealed partial class GameforgeSignInVault
{
    private ISecretStore _store;

    public GameforgeSignInVault(ISecretStore store) => _store = store;

    private const string Prefix = "gameforge.signin.";

    public GameforgeSignInSecrets? Read(string accountId)
    {
        var raw = _store.Get(Prefix + Checked(accountId));
        // Forget writes an empty secret, so an empty entry is absent without being logged as
        // unreadable.
        if (raw is null || raw.Length == 0) return null;
        try
        {
            var stored = System.Text.Json.JsonSerializer.Deserialize<Stored>(raw);
            // A JSON null or a missing email counts as unreadable.
            if (stored is null || string.IsNullOrEmpty(stored.Email)) return Unreadable(accountId);
            // Empty strings mean none here, since SecretText throws on an empty value.
            return new(
                stored.Email,
                string.IsNullOrEmpty(stored.Token) ? null : new(stored.Token),
                string.IsNullOrEmpty(stored.Password) ? null : new(stored.Password));
        }
        catch (System.Text.Json.JsonException)
        {
            // Treated as absent, and logged with the account named.
            return Unreadable(accountId);
        }
    }

    public void Save(string accountId, GameforgeSignInSecrets secrets)
    {
        ArgumentNullException.ThrowIfNull(secrets);
        var stored = new Stored
        {
            Email = secrets.Email,
            Token = secrets.Token?.Reveal(),
            Password = secrets.Password?.Reveal(),
        };
        // A missing token or password is written as JSON null and read back as none.
        _store.Set(Prefix + Checked(accountId), System.Text.Json.JsonSerializer.Serialize(stored));
    }

    public void Forget(string accountId) => _store.Set(Prefix + Checked(accountId), "");

    private static GameforgeSignInSecrets? Unreadable(string accountId)
    {
        LoaderLog.Error("gameforge.vault.unreadable", null, new
        {
            accountId,
            reason = "the entry cannot be read; it is treated as absent",
        });
        return null;
    }

    // The id becomes part of the store key, so only a plain one is accepted.
    private static string Checked(string accountId)
    {
        if (accountId is null || !AccountId().IsMatch(accountId))
            throw new ArgumentException("An account id is 1 to 64 letters, digits, dashes or underscores.", nameof(accountId));
        return accountId;
    }

    /// <summary>
    /// \z rather than $ so a trailing newline is not accepted into the key.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_-]{1,64}\z")]
    private static partial Regex AccountId();

    // Serialized by reflection, with default options.
    private sealed class Stored
    {
        public string Email { get; set; } = "";
        public string? Token { get; set; }
        public string? Password { get; set; }
    }
}
