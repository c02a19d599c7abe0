namespace SolnoRio.Loader.Core.Licensing ;

/// <summary>
/// Why a licence outcome was reached. A closed set rather than free
/// text because the UI turns each of these into a different
/// instruction — "your subscription ended" and "contact support" are
/// not interchangeable.
/// </summary>
public enum LicenseFailure
{
    /// <summary>Signature missing, wrong encoding, wrong schema, or a claim of the wrong shape.</summary>
    Malformed ,

    /// <summary>The token declares a key id this build does not pin.</summary>
    UnknownKey ,

    /// <summary>A pinned key produced this signature, but it does not match.</summary>
    BadSignature ,

    /// <summary>Issued for another product or audience.</summary>
    WrongAudience ,

    /// <summary>Minted by something other than the expected issuer.</summary>
    WrongIssuer ,

    /// <summary>Past its expiry.</summary>
    Expired ,

    /// <summary>Claims a start time that has not arrived, beyond skew tolerance.</summary>
    NotYetValid ,

    /// <summary>Bound to another device.</summary>
    WrongDevice ,

    /// <summary>
    /// The token's plan and build disagree, or its seats exceed what
    /// the plan buys.
    /// </summary>
    WrongPlan ,

    /// <summary>
    /// The token grants a capability its own plan does not bundle.
    /// </summary>
    CapabilityNotInPlan ,

    /// <summary>Names a channel this build does not know how to carry.</summary>
    WrongChannel ,

    /// <summary>A download answered other than 200, left its pinned address, or is not the file it should be.</summary>
    UntrustedDownload ,

    /// <summary>A download is larger than it may be.</summary>
    TooLarge ,

    /// <summary>A manifest is for another architecture.</summary>
    WrongArchitecture ,

    /// <summary>A manifest names no single acceptable installer.</summary>
    UnsafeArtifact ,
}

/// <summary>Every licensing outcome that is not "usable".</summary>
public sealed class LicenseException : Exception
{
    /// <summary>
    /// Callers branch on Failure; the message is free text and is not meant to be matched.
    /// </summary>
    public LicenseException ( LicenseFailure failure , string message ) : base ( message ) => Failure = failure ;

    public LicenseFailure Failure { get ; }
}
