namespace SolnoRio.Loader.Core.Licensing;

/// <summary>Where the sign-in stands.</summary>
public enum LicenseState
{
    /// <summary>The build carries no licensing settings.</summary>
    Unconfigured,

    /// <summary>No refresh token is stored.</summary>
    SignedOut,

    /// <summary>A refresh token and a valid entitlement are held.</summary>
    SignedIn,

    /// <summary>A refresh token is stored, but no valid entitlement.</summary>
    Expired,

    /// <summary>The last refresh failed; the last signed entitlement is used.</summary>
    Offline,
}
