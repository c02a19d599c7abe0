using System.Security.Cryptography;

namespace SolnoRio.Loader.Core.Licensing;

/// <summary>
///   The keys this build will believe, in the one format the loader and the host share: SubjectPublicKeyInfo, DER,
///   exactly what <c>openssl pkey -pubout -outform DER</c> writes.
/// </summary>
public sealed class PinnedKeys(IReadOnlyDictionary<string, byte[]> subjectPublicKeyInfoByKeyId)
{
    /// <summary>
    /// Key ids match case-sensitively. The dictionary is copied, but each key's byte array is the
    /// caller's own.
    /// </summary>
    private readonly Dictionary<string, byte[]> _keys = new(subjectPublicKeyInfoByKeyId, StringComparer.Ordinal);

    public bool Verify(string keyId, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        // A 64-byte P1363 signature is r and s of 32 bytes each, which fits a 256-bit curve. Any
        // other length fails before any crypto runs.
        if (!_keys.TryGetValue(keyId, out var key) || signature.Length != 64)
            return false;

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(key, out _);
        return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    public bool Knows(string keyId) => _keys.ContainsKey(keyId);

    public bool Any => _keys.Count > 0;

    /// <summary>A build that carries no keys verifies nothing, so a signed manifest is rejected rather than trusted.</summary>
    public static PinnedKeys Empty { get; } = new(new Dictionary<string, byte[]>());
}
