/*
 * Verifies a signed pack envelope and hands back its data. Verify parses the outer JSON strictly,
 * checks that the key id is pinned and that the signature over the payload text holds, and only
 * then decodes and parses the payload. It then checks the payload's fields, name, plan, capability
 * and dates against the request. Parse and shape errors all become LicenseException with
 * Malformed, and the caller must dispose the returned VerifiedPack.
 */
using System.Text;
using System.Text.Json;

namespace SolnoRio.Loader.Core.Licensing;

/// <summary>
///   Checks a manifest envelope against the keys the loader carries, nothing fetched. The payload is verified as
///   delivered (byte for byte) and only parsed once the signature holds, so an altered byte is caught before its
///   content is ever read.
/// </summary>
public sealed class PackVerifier(PinnedKeys keys)
{
    /// <summary>
    /// The longest span allowed between issuedAt and expiresAt; a signed pack meant to live three
    /// days is still rejected as Malformed.
    /// </summary>
    private static readonly TimeSpan MaxLife = TimeSpan.FromDays(2);

    /// <summary>
    /// Duplicate property names make Parse throw, so neither document can carry the same key twice.
    /// </summary>
    private static readonly JsonDocumentOptions Strict = new() { AllowDuplicateProperties = false };

    /// <summary>
    /// The only top-level names a payload may hold, matched case-sensitively; any other name fails
    /// the loop below.
    /// </summary>
    private static readonly HashSet<string> Fields = new(StringComparer.Ordinal)
    {
        "schemaVersion", "name", "capability", "plan", "issuedAt", "expiresAt", "data"
    };

    public VerifiedPack Verify(string envelopeJson, DateTimeOffset now, string name, Plan? plan,
        IReadOnlySet<string>? capabilities = null)
    {
        string kid;
        string payloadText;
        byte[] signature;
        try
        {
            using var envelope = JsonDocument.Parse(envelopeJson, Strict);
            var root = envelope.RootElement;
            // Exactly four properties are required; if one of the three read below is absent,
            // GetProperty throws KeyNotFoundException, which is caught below and reported as
            // Malformed.
            if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 4 ||
                root.GetProperty("schemaVersion").GetString() != "solnorio.manifest-envelope/v1")
                throw new LicenseException(LicenseFailure.Malformed, "The pack envelope is not v1.");

            kid = root.GetProperty("kid").GetString() ?? string.Empty;
            payloadText = root.GetProperty("payload").GetString() ?? string.Empty;
            signature = Base64Url.Decode(root.GetProperty("signature").GetString() ?? string.Empty);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            // JSON, missing-property, wrong-kind and decoding errors all end here, so callers see
            // one Malformed reason instead of parser exceptions.
            throw new LicenseException(LicenseFailure.Malformed, "The pack envelope is unreadable.");
        }

        // Checked first so an unpinned kid gets its own UnknownKey reason rather than the plain
        // false that PinnedKeys.Verify returns.
        if (!keys.Knows(kid))
            throw new LicenseException(LicenseFailure.UnknownKey, "The pack key is not pinned.");

        // The signature covers the payload text exactly as received, before decoding, so any
        // change to the base64url string fails here.
        if (!keys.Verify(kid, Encoding.ASCII.GetBytes(payloadText), signature))
            throw new LicenseException(LicenseFailure.BadSignature, "The pack signature is invalid.");

        try
        {
            using var payload = JsonDocument.Parse(Base64Url.Decode(payloadText), Strict);
            var root = payload.RootElement;
            if (root.ValueKind != JsonValueKind.Object || root.GetProperty("schemaVersion").GetString() != "solnorio.pack/v1")
                throw new LicenseException(LicenseFailure.Malformed, "The pack payload is not v1.");

            foreach (var field in root.EnumerateObject())
                if (!Fields.Contains(field.Name))
                    throw new LicenseException(LicenseFailure.Malformed, $"Unknown pack field '{field.Name}'.");

            var capability = root.GetProperty("capability").GetString() ?? string.Empty;
            // A null set skips this check, while an empty set rejects every pack.
            if (capabilities is not null && !capabilities.Contains(capability))
                throw new LicenseException(LicenseFailure.CapabilityNotInPlan, "The pack is for a capability the plan in force does not hold.");

            if (root.GetProperty("name").GetString() != name)
                throw new LicenseException(LicenseFailure.Malformed, "The pack is not the one asked for.");

            // An unrecognised plan string always fails; a null plan argument accepts any known
            // plan.
            if (!PlanCatalog.TryParse(root.GetProperty("plan").GetString(), out var packPlan) || (plan is { } expected && packPlan != expected))
                throw new LicenseException(LicenseFailure.WrongPlan, "The pack was issued for another plan.");

            var issuedAt = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("issuedAt").GetInt64());
            var expiresAt = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("expiresAt").GetInt64());
            // Expiry exactly at now already counts as expired.
            if (now >= expiresAt)
                throw new LicenseException(LicenseFailure.Expired, "The pack has expired.");

            // Allows ten minutes of clock skew on issuedAt. Example: issued at 1000 and expiring
            // at 173800 passes, one more second fails MaxLife, and an expiry equal to issuedAt
            // fails too.
            if (issuedAt > now + TimeSpan.FromMinutes(10) || expiresAt - issuedAt > MaxLife || expiresAt <= issuedAt)
                throw new LicenseException(LicenseFailure.Malformed, "The pack dates are not acceptable.");

            var data = root.GetProperty("data");
            if (data.ValueKind != JsonValueKind.Object)
                throw new LicenseException(LicenseFailure.Malformed, "The pack data is not an object.");

            // A copy of the data, so no reader keeps the signed document itself alive.
            return new VerifiedPack(JsonDocument.Parse(data.GetRawText()), expiresAt, envelopeJson);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException or KeyNotFoundException or ArgumentException or OverflowException)
        {
            // Also covers out-of-range timestamps, since FromUnixTimeSeconds throws
            // ArgumentOutOfRangeException, which derives from ArgumentException.
            throw new LicenseException(LicenseFailure.Malformed, "The pack payload is unreadable.");
        }
    }
}

/// <summary>
///   A manifest the loader trusts, together with the full signed envelope.
/// </summary>
public sealed record VerifiedPack(JsonDocument Data, DateTimeOffset ExpiresAt, string Envelope) : IDisposable
{
    /// <summary>
    /// Frees only the copied data document.
    /// </summary>
    public void Dispose() => Data.Dispose();
}
