/*
 * Checks a signed update manifest against the caller's plan, architecture and channel and returns
 * it as an UpdateManifest. Verify first reads a JSON envelope with exactly four properties and
 * checks its schema tag. It then requires the key id to be pinned and checks the signature over
 * the payload text as received, before decoding it. Only after that is the payload decoded from
 * base64url, strictly parsed and passed to ReadPayload. ReadPayload rejects unknown fields, checks
 * the dates, the single installer artifact and the versions, and reports every rejection as a
 * LicenseException with a LicenseFailure code.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SolnoRio.Loader.Core.Licensing;

/// <summary>Verifies a manifest envelope and returns its strict payload.</summary>
public sealed partial class ManifestVerifier
{
    /// <summary>
    /// 524288000 is 500 × 1024 × 1024, so installer sizes may be at most 500 MiB.
    /// </summary>
    public const long MaxInstallerBytes = 524288000L;

    /// <summary>
    /// A manifest is rejected when expiresAt minus issuedAt is more than 14 days; exactly 14 days
    /// is allowed.
    /// </summary>
    private static readonly TimeSpan MaxLifetime = TimeSpan.FromDays(14);
    /// <summary>
    /// issuedAt may be up to 10 minutes after the caller's now, to allow for clock differences.
    /// </summary>
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(10);
    /// <summary>
    /// With duplicate property names, Parse throws a JsonException, which the catch blocks turn
    /// into Malformed.
    /// </summary>
    private static readonly JsonDocumentOptions StrictJson =
        new() { AllowDuplicateProperties = false };
    /// <summary>
    /// These are the only allowed top-level payload keys, compared case-sensitively; keys inside
    /// artifacts are not checked against this set.
    /// </summary>
    private static readonly HashSet<string> PayloadFields = new(StringComparer.Ordinal)
    {
        "schemaVersion", "sequence", "issuedAt", "expiresAt", "channel",
        "plan", "arch", "version", "minVersion", "artifacts",
    };

    private readonly PinnedKeys pinnedKeys;

    /// <summary>Creates a verifier from the pinned key set.</summary>
    public ManifestVerifier(PinnedKeys keys) => pinnedKeys = keys;

    /// <summary>Validates the envelope signature before trusting the payload.</summary>
    public UpdateManifest Verify(
        string envelopeJson,
        DateTimeOffset now,
        Plan plan,
        string architecture,
        string channel)
    {
        // These are assigned inside the try so the signature checks after it can use them.
        string keyId, encoded;
        byte[] signature;
        try
        {
            using var document = JsonDocument.Parse(envelopeJson, StrictJson);
            var root = document.RootElement;
            // A count of four plus the three GetProperty calls below leaves only schemaVersion,
            // kid, payload and signature. A missing key throws KeyNotFoundException, and a
            // non-string value throws InvalidOperationException; both become Malformed.
            if (root.ValueKind != JsonValueKind.Object
                || root.EnumerateObject().Count() != 4
                || root.GetProperty("schemaVersion").GetString()
                    != "solnorio.manifest-envelope/v1")
            {
                throw new LicenseException(
                    LicenseFailure.Malformed, "The manifest envelope is not v1.");
            }
            // A JSON null key id or payload becomes an empty string instead of throwing.
            keyId = root.GetProperty("kid").GetString() ?? string.Empty;
            encoded = root.GetProperty("payload").GetString() ?? string.Empty;
            // Invalid base64url throws FormatException, which the filter below catches.
            signature = Base64Url.Decode(root.GetProperty("signature").GetString() ?? string.Empty);
        }
        catch (Exception exception) when (
            exception is JsonException or FormatException
                or InvalidOperationException or KeyNotFoundException)
        {
            throw new LicenseException(LicenseFailure.Malformed, "The manifest envelope is unreadable.");
        }

        if (!pinnedKeys.Knows(keyId))
        {
            throw new LicenseException(LicenseFailure.UnknownKey, "The manifest key is not pinned.");
        }
        // The signature covers the ASCII bytes of the encoded payload string exactly as sent, so
        // nothing is decoded before it is verified.
        if (!pinnedKeys.Verify(keyId, Encoding.ASCII.GetBytes(encoded), signature))
        {
            throw new LicenseException(LicenseFailure.BadSignature, "The manifest signature is invalid.");
        }

        try
        {
            using var payload = JsonDocument.Parse(Base64Url.Decode(encoded), StrictJson);
            // ArgumentException covers out-of-range Unix times in ReadPayload. LicenseExceptions
            // thrown there are not in the filter, so they keep their own failure codes.
            return ReadPayload(payload.RootElement, now, plan, architecture, channel);
        }
        catch (Exception exception) when (
            exception is JsonException or FormatException or InvalidOperationException
                or KeyNotFoundException or ArgumentException or OverflowException)
        {
            throw new LicenseException(LicenseFailure.Malformed, "The manifest payload is unreadable.");
        }
    }

    private static UpdateManifest ReadPayload(
        JsonElement root,
        DateTimeOffset now,
        Plan plan,
        string architecture,
        string channel)
    {
        // This schema tag differs from the envelope's, so an envelope cannot be accepted as a
        // payload.
        if (root.ValueKind != JsonValueKind.Object
            || root.GetProperty("schemaVersion").GetString() != "solnorio.manifest/v1")
        {
            throw new LicenseException(LicenseFailure.Malformed, "The manifest payload is not v1.");
        }
        // Known fields that are missing are not caught here; the later GetProperty calls throw
        // KeyNotFoundException for them.
        foreach (var field in root.EnumerateObject())
        {
            if (!PayloadFields.Contains(field.Name))
            {
                throw new LicenseException(
                    LicenseFailure.Malformed, $"Unknown manifest field '{field.Name}'.");
            }
        }
        if (!PlanCatalog.TryParse(root.GetProperty("plan").GetString(), out var signedPlan)
            || signedPlan != plan)
        {
            throw new LicenseException(LicenseFailure.WrongPlan, "The manifest is for another plan.");
        }
        if (root.GetProperty("arch").GetString() != architecture)
        {
            throw new LicenseException(LicenseFailure.WrongArchitecture, "The manifest is for another architecture.");
        }
        if (root.GetProperty("channel").GetString() != channel)
        {
            throw new LicenseException(LicenseFailure.WrongChannel, "The manifest is for another channel.");
        }

        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("issuedAt").GetInt64());
        var expiresAt = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("expiresAt").GetInt64());
        // Expiry is checked before the other date rules, so an expired manifest always reports
        // Expired.
        if (now >= expiresAt)
        {
            throw new LicenseException(LicenseFailure.Expired, "The manifest has expired.");
        }
        // For example, with issuedAt at 0 and expiresAt at 1300000 seconds (about 15 days), the
        // lifetime is over the limit and the manifest is rejected.
        if (issuedAt > now + ClockSkew || expiresAt - issuedAt > MaxLifetime || expiresAt <= issuedAt)
        {
            throw new LicenseException(LicenseFailure.Malformed, "The manifest dates are not acceptable.");
        }

        var artifacts = root.GetProperty("artifacts");
        // If artifacts is not an array, this throws InvalidOperationException, which becomes
        // Malformed.
        if (artifacts.GetArrayLength() != 1)
        {
            throw new LicenseException(
                LicenseFailure.UnsafeArtifact, "The manifest must name exactly one installer.");
        }
        var item = artifacts[0];
        var name = item.GetProperty("name").GetString() ?? string.Empty;
        var sha = item.GetProperty("sha256").GetString() ?? string.Empty;
        var size = item.GetProperty("size").GetInt64();
        var path = item.GetProperty("path").GetString() ?? string.Empty;
        if (item.GetProperty("kind").GetString() != "installer"
            || !NamePattern().IsMatch(name)
            || !HashPattern().IsMatch(sha)
            || size is < 1 or > MaxInstallerBytes
            || !PathPattern().IsMatch(path)
            || path.Contains("..", StringComparison.Ordinal))
        {
            throw new LicenseException(LicenseFailure.UnsafeArtifact, "The manifest artifact is not acceptable.");
        }

        var sequence = root.GetProperty("sequence").GetInt64();
        // The sequence must be positive, and minVersion may equal version but must not be newer.
        if (sequence < 1
            || !SemVer.TryParse(root.GetProperty("version").GetString(), out var version)
            || !SemVer.TryParse(root.GetProperty("minVersion").GetString(), out var minimum)
            || minimum.CompareTo(version) > 0)
        {
            throw new LicenseException(LicenseFailure.Malformed, "The manifest sequence or versions are invalid.");
        }

        // Plan, architecture and channel are the caller's values, which have been shown equal to
        // the signed ones.
        return new UpdateManifest(
            sequence,
            issuedAt,
            expiresAt,
            channel,
            plan,
            architecture,
            version,
            minimum,
            new UpdateArtifact(name, sha, size, path));
    }

    /// <summary>
    /// A name is 1 to 100 characters and starts with a letter or digit.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]{0,99}$")]
    private static partial Regex NamePattern();

    /// <summary>
    /// The hash must be exactly 64 lowercase hex characters; uppercase is rejected.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex HashPattern();

    /// <summary>
    /// A path is 1 to 200 characters and may contain slashes after its first character.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9/._-]{0,199}$")]
    private static partial Regex PathPattern();
}
