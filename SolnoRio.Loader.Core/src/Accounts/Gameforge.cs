using System.Text.Json.Serialization;

namespace SolnoRio.Loader.Core.Accounts;

// The sign-in subsystem's own types: who the loader is to Gameforge, the game
// accounts it lists, and the secrets it handles.
public sealed record GameforgeIdentity(string InstallationId, string Locale);

// One of an account's game accounts, for the operator to choose between.
public sealed record GameAccount(string Id, string DisplayName);

// What the player types. Hidden from serialization and from ToString.
public sealed class GameforgeCredentials
{
    public GameforgeCredentials(string email, GameforgePassword password, bool rememberPassword = false)
    {
        Email = email; Password = password; RememberPassword = rememberPassword;
    }

    /// <summary>
    /// Only RememberPassword is serialized; email and password never are.
    /// </summary>
    [JsonIgnore] public string Email { get; }
    [JsonIgnore] public GameforgePassword Password { get; }
    public bool RememberPassword { get; }
    public override string ToString() => "GameforgeCredentials(hidden)";
}

// What the vault keeps for an account: the session token and, when asked, the password.
public sealed class GameforgeSignInSecrets
{
    public GameforgeSignInSecrets(string email, GameforgeToken? token, GameforgePassword? password)
    {
        Email = email; Token = token; Password = password;
    }

    /// <summary>
    /// Every member is ignored, so this type serializes as an empty object. The vault writes its
    /// own Stored shape instead.
    /// </summary>
    [JsonIgnore] public string Email { get; }
    [JsonIgnore] public GameforgeToken? Token { get; }
    [JsonIgnore] public GameforgePassword? Password { get; }
    public override string ToString() => "GameforgeSignInSecrets(hidden)";
}

/// <summary>
/// A null or empty value throws, so a token, password or login code is never empty.
/// </summary>
public abstract class SecretText
{
    private readonly string _value;

    protected SecretText(string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(value);
        _value = value;
    }

    // The one way to read the value; ToString never shows it.
    public string Reveal() => _value;

    /// <summary>
    /// Sealed so no subclass can make ToString show the value.
    /// </summary>
    public sealed override string ToString() => GetType().Name + "(hidden)";
}
public sealed class GameforgeToken : SecretText
{
    public GameforgeToken(string value) : base(value) { }
}
public sealed class GameforgePassword : SecretText
{
    public GameforgePassword(string value) : base(value) { }
}
public sealed class LoginCode : SecretText
{
    public LoginCode(string value) : base(value) { }
}
