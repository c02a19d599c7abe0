/*
 * TestSigner gives each instance its own P-256 key and exposes the public half as PinnedKeys under
 * Kid. Code under test can then verify what Sign produces. Token builds header.body.signature
 * strings whose claims a test can alter before signing. Envelope signs a payload, typically one
 * built by Manifest or Pack. Failure pulls the reason out of a LicenseException, and TempFolder
 * gives a fresh folder for each call.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolnoRio.Loader.Core.Licensing;
using Xunit;

namespace SolnoRio.Loader.Tests;

/// <summary>A P-256 key the tests pin and sign their own entitlement tokens and envelopes with.</summary>
public sealed class TestSigner
{
    public const string Kid = "test-1";
    public const string Issuer = "https://licence.test";

    /// <summary>
    /// Each instance has its own key, so a token from one signer does not verify against another
    /// signer's Keys.
    /// </summary>
    readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// The public key is exported as SubjectPublicKeyInfo DER, and each read builds a new
    /// PinnedKeys.
    /// </summary>
    public PinnedKeys Keys => new(new Dictionary<string, byte[]> { [Kid] = _key.ExportSubjectPublicKeyInfo() });

    /// <summary>
    /// ES256 needs the fixed 64-byte r-then-s form rather than DER. The text is signed as ASCII
    /// bytes.
    /// </summary>
    public string Sign(string text) => Base64Url.Encode(_key.SignData(Encoding.ASCII.GetBytes(text),
        HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    /// <summary>A plus-plan token issued at <paramref name="issued"/> for an hour, changed as the test asks.</summary>
    public string Token(DateTimeOffset issued, Action<Dictionary<string, object?>>? change = null)
    {
        // The expiry is issue time plus 3600 seconds, and nbf equals iat.
        var claims = new Dictionary<string, object?>
        {
            ["schemaVersion"] = "solnorio.entitlement/v2", ["iss"] = Issuer, ["aud"] = "solnorio.loader",
            ["sub"] = Guid.NewGuid().ToString("D"), ["jti"] = Guid.NewGuid().ToString("D"), ["kid"] = Kid,
            ["iat"] = issued.ToUnixTimeSeconds(), ["nbf"] = issued.ToUnixTimeSeconds(), ["exp"] = issued.AddHours(1).ToUnixTimeSeconds(),
            ["plan"] = "plus", ["build"] = "plus", ["seats"] = 2, ["caps"] = new[] { "quests", "cheats" }, ["channel"] = "stable",
        };
        // The change runs after the defaults are set, so a test can overwrite or remove any claim
        // before the token is signed.
        change?.Invoke(claims);
        var head = Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", kid = Kid }));
        var body = Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(claims));
        // The signature covers the exact text "head.body", which is the JWS signing input.
        return head + "." + body + "." + Sign(head + "." + body);
    }

    public string Envelope(object payload)
    {
        var encoded = Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(payload));
        // The signature covers the base64url payload string, not the raw JSON bytes.
        return JsonSerializer.Serialize(new { schemaVersion = "solnorio.manifest-envelope/v1", kid = Kid, payload = encoded, signature = Sign(encoded) });
    }

    /// <summary>A release manifest's payload for one installer at <paramref name="path"/>.</summary>
    public static Dictionary<string, object> Manifest(DateTimeOffset now, string plan, string arch, string channel,
        string version, byte[] installer, string path = "SolnoRio-setup.msi") => new()
    {
        ["schemaVersion"] = "solnorio.manifest/v1", ["sequence"] = 7, ["issuedAt"] = now.AddMinutes(-1).ToUnixTimeSeconds(),
        ["expiresAt"] = now.AddDays(1).ToUnixTimeSeconds(), ["channel"] = channel, ["plan"] = plan, ["arch"] = arch,
        ["version"] = version, ["minVersion"] = "1.0.0",
        ["artifacts"] = new[] { new { kind = "installer", name = "SolnoRio-setup.msi", sha256 = Convert.ToHexStringLower(SHA256.HashData(installer)), size = (long)installer.Length, path } },
    };

    public static Dictionary<string, object> Pack(DateTimeOffset now, string name, string capability, string plan) => new()
    {
        ["schemaVersion"] = "solnorio.pack/v1", ["name"] = name, ["capability"] = capability, ["plan"] = plan,
        ["issuedAt"] = now.AddMinutes(-1).ToUnixTimeSeconds(), ["expiresAt"] = now.AddDays(1).ToUnixTimeSeconds(), ["data"] = new { rooms = 3 },
    };

    /// <summary>
    /// This fails the test unless exactly a LicenseException is thrown, and returns its Failure for
    /// the test to assert on.
    /// </summary>
    public static LicenseFailure Failure(Action action) => Assert.Throws<LicenseException>(action).Failure;

    /// <summary>
    /// Each call creates a new uniquely named folder under the temp path, and nothing here deletes
    /// it.
    /// </summary>
    public static string TempFolder() => Directory.CreateTempSubdirectory("solnorio-licensing-").FullName;
}
