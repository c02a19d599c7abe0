namespace SolnoRio.Loader.Core.Licensing ;

/// <summary>
/// What a signature says this user holds, before policy is applied.
/// </summary>
/// <param name="Plan">The plan the signature grants.</param>
/// <param name="Seats">Verified devices. <c>null</c> means unlimited.</param>
/// <param name="Capabilities">
/// Capabilities the token declared. A capability the build does not
/// contain is ignored, not an error: a Free loader must keep working
/// with a Pro token.
/// </param>
/// <param name="Channel">Which build channel this token entitles.</param>
/// <param name="ExpiresAt">When the signature stops being distinguishable from a good one.</param>
/// <param name="IssuedAt">When the signature was made.</param>
/// <param name="Subject">The account the token was issued to.</param>
/// <param name="TokenId">The entitlement identifier, for support and revocation.</param>
/// <param name="DeviceHash">The device the token is bound to, when it is bound.</param>
public sealed record Entitlement (
    Plan                      Plan ,
    int?                      Seats ,
    IReadOnlySet< string >    Capabilities ,
    string                    Channel ,
    DateTimeOffset            ExpiresAt ,
    DateTimeOffset            IssuedAt ,
    Guid                      Subject ,
    Guid                      TokenId ,
    string?                   DeviceHash ) ;

/// <summary>
/// Checks an <c>solnorio.entitlement/v2</c> token.
/// </summary>
/// <remarks>
/// <para>
/// This is the same envelope the actor issues and publishes its
/// verification keys for. Both sides implement it by hand — see
/// <see cref="Base64Url"/> — because a crypto library turns the
/// cross-language tests into a record of what two libraries happen to
/// agree on.
/// </para>
/// <para>
/// The verifier pins a key by its identifier; unknown keys are
/// rejected rather than fetched, which is what makes the key body safe
/// to have come through an unauthenticated channel in the first place.
/// </para>
/// </remarks>
public sealed partial class EntitlementVerifier
{
    /// <summary>
    /// How far apart the two clocks may be and still agree that a token
    /// is not yet valid, or has just expired. Two minutes; anything
    /// larger is a misconfigured device, and trusting it would turn
    /// clock skew into free upgrades.
    /// </summary>
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes ( 2 ) ;

    /// <summary>
    /// Longest lifetime a well-formed token may claim. The actor never
    /// issues more than 24 hours; refusing more here is what keeps a
    /// compromised key from minting eternal ones.
    /// </summary>
    private static readonly TimeSpan MaxLifetime = TimeSpan.FromHours ( 25 ) ;

    /// <summary>
    /// Claims this verifier understands. Anything else is refused rather
    /// than ignored: an unknown claim is either a protocol change this
    /// build must not guess at, or an attempt to hide one.
    /// </summary>
    private static readonly HashSet< string > KnownClaims = new ( StringComparer.Ordinal )
    {
        "schemaVersion" , "iss" , "sub" , "aud" , "iat" , "nbf" , "exp" ,
        "jti" , "kid" , "plan" , "build" , "seats" , "caps" , "device" , "channel" ,
    } ;

    /// <summary>
    /// Duplicate properties are refused, so two readers of one token
    /// cannot disagree about which value counts.
    /// </summary>
    private static readonly System.Text.Json.JsonDocumentOptions StrictJson = new () { AllowDuplicateProperties = false } ;

    private PinnedKeys   keys ;
    private string       issuer ;

    /// <summary>
    /// Embedded plan catalogue: which capabilities a plan bundles and
    /// how many seats it entitles.
    /// </summary>
    private readonly PlanCatalog _catalog ;

    /// <summary>
    /// With no catalog supplied, the embedded one is used, matching BuildPlan and
    /// EntitlementPolicy.
    /// </summary>
    public EntitlementVerifier ( PinnedKeys keys , string issuer , PlanCatalog? catalog = null )
    {
        this.keys    = keys ;
        this.issuer  = issuer ;
        _catalog     = catalog ?? PlanCatalog.Embedded ;
    }

    /// <summary>
    /// Verifies a token against the local clock. Pass
    /// <paramref name="localDeviceHash"/> and a token bound to another
    /// device fails.
    /// </summary>
    public Entitlement Verify ( string token , DateTimeOffset now , string? localDeviceHash = null ) =>
      Verify ( token , now , localDeviceHash , allowGrace: false ) ;

    /// <summary>
    /// Verifies a CACHED token, continuing to accept it past its
    /// expiry for <see cref="EntitlementPolicy.OfflineGrace"/>.
    /// </summary>
    /// <remarks>
    /// Everything verified from disk is by definition yesterday's, and
    /// the grace window exists so a vendor outage does not strand a
    /// legitimately paying account for the length of it.
    /// </remarks>
    public Entitlement VerifyCached ( string token , DateTimeOffset now , string? localDeviceHash = null ) =>
      Verify ( token , now , localDeviceHash , allowGrace: true ) ;

    private Entitlement Verify ( string token , DateTimeOffset now , string? localDeviceHash , bool allowGrace )
    {
        // A token with an extra or missing dot splits into a count other than three and is
        // rejected before any decoding.
        var parts = token.Split ( '.' ) ;
        if ( parts.Length != 3 ) throw new LicenseException ( LicenseFailure.Malformed , "The entitlement is not a three-part token." ) ;

        string keyId ;
        try
        {
            using var header = System.Text.Json.JsonDocument.Parse ( Base64Url.Decode ( parts[ 0 ] ) , StrictJson ) ;

            // The header must be an object whose "alg" is the string "ES256" and whose "kid" is a
            // string. Anything else is Malformed.
            if ( header.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object ||
                  (   !header.RootElement.TryGetProperty ( "alg" , out var enc ) ||
                        enc.ValueKind != System.Text.Json.JsonValueKind.String ||
                        enc.GetString() != "ES256"        ) ||
                  !header.RootElement.TryGetProperty ( "kid" , out var kid ) ||
                  kid.ValueKind != System.Text.Json.JsonValueKind.String )
                throw new LicenseException ( LicenseFailure.Malformed , "The entitlement header is not ES256 with a key id." ) ;

            // The non-null assertion holds because the ValueKind was checked to be String.
            keyId = kid.GetString()! ;
        }
        catch ( Exception ex ) when ( ex is FormatException or System.Text.Json.JsonException or InvalidOperationException or ArgumentException )
        {
            throw new LicenseException ( LicenseFailure.Malformed , "The entitlement header is unreadable." ) ;
        }

        // An unpinned key id stops verification before the signature is even decoded.
        if ( !keys.Knows ( keyId ) )
            throw new LicenseException ( LicenseFailure.UnknownKey , "The entitlement key is not pinned." ) ;

        byte[] signature ;
        try { signature = Base64Url.Decode ( parts[ 2 ] ) ; }
        catch ( FormatException ) { throw new LicenseException ( LicenseFailure.Malformed , "The entitlement signature is unreadable." ) ; }

        // The signature covers the ASCII of the header and payload segments exactly as received,
        // not a re-encoding of the parsed JSON.
        if ( !keys.Verify ( keyId , System.Text.Encoding.ASCII.GetBytes ( parts[ 0 ] + "." + parts[ 1 ] ) , signature ) )
            throw new LicenseException ( LicenseFailure.BadSignature , "The entitlement signature is invalid." ) ;

        try
        {
            // The payload is parsed only after the signature has been verified, so unsigned claims
            // are never read.
            using var payload = System.Text.Json.JsonDocument.Parse ( Base64Url.Decode ( parts[ 1 ] ) , StrictJson ) ;
            return ReadClaims ( payload.RootElement , keyId , now , localDeviceHash , allowGrace ) ;
        }
        catch ( Exception ex ) when ( ex is FormatException or System.Text.Json.JsonException or InvalidOperationException or KeyNotFoundException or ArgumentException or OverflowException )
        {
            throw new LicenseException ( LicenseFailure.Malformed , "The entitlement claims are unreadable." ) ;
        }
    }

    private Entitlement ReadClaims ( System.Text.Json.JsonElement root , string headerKeyId , DateTimeOffset now , string? localDeviceHash , bool allowGrace )
    {
        if ( root.ValueKind != System.Text.Json.JsonValueKind.Object )
            throw new LicenseException ( LicenseFailure.Malformed , "The entitlement claims are not an object." ) ;

        // Unknown claims are rejected before any claim is read, so a refusal never depends on
        // which claim was checked first.
        foreach ( var claim in root.EnumerateObject() )
            if ( !KnownClaims.Contains ( claim.Name ) )
                throw new LicenseException ( LicenseFailure.Malformed , $"Unknown claim '{claim.Name}'." ) ;

        // The payload's kid must equal the header's, tying the claims to the key that verified
        // them.
        if ( root.GetProperty ( "schemaVersion" ).GetString() != "solnorio.entitlement/v2" ||
              root.GetProperty ( "kid"           ).GetString() != headerKeyId )
            throw new LicenseException ( LicenseFailure.Malformed , "The entitlement version or key id does not match." ) ;

        if ( root.GetProperty ( "aud" ).GetString() != "solnorio.loader" )
            throw new LicenseException ( LicenseFailure.WrongAudience , "The entitlement is for another audience." ) ;

        if ( root.GetProperty ( "iss" ).GetString() != issuer )
            throw new LicenseException ( LicenseFailure.WrongIssuer , "The entitlement has another issuer." ) ;

        var issuedAt  = DateTimeOffset.FromUnixTimeSeconds ( root.GetProperty ( "iat" ).GetInt64() ) ;
        var notBefore = DateTimeOffset.FromUnixTimeSeconds ( root.GetProperty ( "nbf" ).GetInt64() ) ;
        var expiresAt = DateTimeOffset.FromUnixTimeSeconds ( root.GetProperty ( "exp" ).GetInt64() ) ;

        // The expiry must fall strictly after issue and at most 25 hours later. For example, iat
        // 10:00 and exp 11:00 the next day passes, while exp 11:01 fails.
        if ( ( expiresAt - issuedAt ) > MaxLifetime || expiresAt <= issuedAt )
            throw new LicenseException ( LicenseFailure.Malformed , "The entitlement lifetime is not acceptable." ) ;

        // A token whose nbf or iat lies more than two minutes ahead of the local clock is not yet
        // valid.
        if ( now + ClockSkew < notBefore || now + ClockSkew < issuedAt )
            throw new LicenseException ( LicenseFailure.NotYetValid , "The entitlement is not valid yet." ) ;

        // Cached tokens may outlive `exp` by the offline grace window.
        // The grace runs from the ISSUE time, not from expiry, so the
        // window does not shrink for tokens that happen to have been
        // minted a day earlier — offline tolerance is a property of
        // the token, not of when the cache was written.
        var usableUntil = allowGrace
            ? EntitlementPolicy.UsableUntil ( issuedAt , expiresAt )
            : expiresAt ;

        // With the skew, a token stays usable up to two minutes past usableUntil. For example,
        // with usableUntil 12:00, 12:01 passes and 12:02 is Expired.
        if ( now - ClockSkew >= usableUntil ) throw new LicenseException ( LicenseFailure.Expired , "The entitlement has expired." ) ;

        // The plan and build claims must both parse and must name the same plan.
        if ( !PlanCatalog.TryParse ( root.GetProperty ( "plan"  ).GetString() , out var plan  ) ||
              !PlanCatalog.TryParse ( root.GetProperty ( "build" ).GetString() , out var build ) ||
              plan != build )
            throw new LicenseException ( LicenseFailure.WrongPlan , "The entitlement plan and build do not agree." ) ;

        var seatsElement = root.GetProperty ( "seats" ) ;
        // JSON null means unlimited seats. A non-integer or out-of-range number throws, and this
        // surfaces as Malformed.
        int? seats = seatsElement.ValueKind == System.Text.Json.JsonValueKind.Null ? null : seatsElement.GetInt32() ;
        int? maxSeats = _catalog.Seats[ plan ] ;

        // Null is allowed ONLY for a plan that has unlimited seats: a
        // signed null against a limited plan would otherwise grant
        // unlimited devices, which is a paid upgrade for free.
        if ( seats is { } s ? s < 1 || ( maxSeats is { } m && s > m ) : maxSeats is not null )
            throw new LicenseException ( LicenseFailure.WrongPlan , "The entitlement seats exceed the plan." ) ;

        // Capabilities must each be in the plan's catalogue entry and may appear only once. A null
        // entry becomes the empty name and must then be in the catalogue too.
        var capabilities = new HashSet< string > ( StringComparer.Ordinal ) ;
        var catalogCaps  = _catalog.CapabilitiesOf ( plan ) ;
        foreach ( var capability in root.GetProperty ( "caps" ).EnumerateArray() )
        {
            var name = capability.GetString() ?? string.Empty ;
            if ( !catalogCaps.Contains ( name ) || !capabilities.Add ( name ) )
                throw new LicenseException ( LicenseFailure.CapabilityNotInPlan , "The entitlement grants a capability its plan does not include." ) ;
        }

        var channel = root.GetProperty ( "channel" ).GetString() ?? string.Empty ;
        // Only "stable" and "beta" are accepted. The channel is returned, not matched against this
        // build.
        if ( channel is not "stable" and not "beta" )
            throw new LicenseException ( LicenseFailure.WrongChannel , "The entitlement channel is unknown." ) ;

        // An absent or JSON-null device claim leaves the token unbound, which passes the device
        // check on any machine.
        var device = root.TryGetProperty ( "device" , out var deviceElement ) ? deviceElement.GetString() : null ;
        if ( device is not null && !DevicePattern().IsMatch ( device ) )
            throw new LicenseException ( LicenseFailure.Malformed , "The entitlement device hash is malformed." ) ;

        // A bound token is only compared when the caller passes a local hash. Verify without one
        // accepts it anywhere.
        if ( device is not null && localDeviceHash is not null && !string.Equals ( device , localDeviceHash , StringComparison.Ordinal ) )
            throw new LicenseException ( LicenseFailure.WrongDevice , "The entitlement is bound to another device." ) ;

        return new Entitlement (
            Plan:         plan ,
            Seats:        seats ,
            Capabilities: capabilities ,
            Channel:      channel ,
            ExpiresAt:    expiresAt ,
            IssuedAt:     issuedAt ,
            Subject:      ReadGuid ( root , "sub" ) ,
            TokenId:      ReadGuid ( root , "jti" ) ,
            DeviceHash:   device
        ) ;
    }

    /// <summary>
    /// Only the <c>D</c> format, the one .NET emits, is accepted.
    /// Accepting any other spelling of the same GUID would let two
    /// byte-different tokens claim one identity.
    /// </summary>
    private static Guid ReadGuid ( System.Text.Json.JsonElement root , string name )
    {
        if ( !Guid.TryParseExact ( root.GetProperty ( name ).GetString() , "D" , out var value ) )
            throw new LicenseException ( LicenseFailure.Malformed , $"The entitlement {name} is not a UUID." ) ;
        return value ;
    }

    /// <summary>
    /// Only lowercase hex is accepted, so the ordinal comparison with the local hash cannot be
    /// defeated by case.
    /// </summary>
    [ System.Text.RegularExpressions.GeneratedRegex ( "^sha256:[0-9a-f]{64}$" ) ]
    private static partial System.Text.RegularExpressions.Regex DevicePattern () ;
}
