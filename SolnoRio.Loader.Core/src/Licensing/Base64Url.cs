using System;
using System.Linq;

namespace SolnoRio.Loader.Core.Licensing;

/// <summary>
/// RFC 4648 base64url, strictly: <see cref="System.Convert.FromBase64String(string)"/> skips
/// whitespace, so every character is checked against the alphabet before it is decoded.
/// </summary>
/// <remarks>
/// The alphabet is checked by hand, ASCII only. Unpadded in and out - the producer and this reader
/// must agree exactly.
/// </remarks>
public static class Base64Url
{
    /// <summary>Decodes unpadded base64url - <see cref="FormatException"/> on any character outside the grammar.</summary>
    public static byte[] Decode(string value)
    {
        // A length of 1 mod 4 can never come from whole bytes: 1 byte encodes to 2 characters, 2
        // bytes to 3, 3 bytes to 4. '=' is refused too, since it is outside the alphabet.
        if (value.Length == 0 || value.Length % 4 == 1 || value.Any(c => !IsAlphabet(c)))
        {
            throw new FormatException("not base64url");
        }

        string standard = value.Replace('-', '+').Replace('_', '/');
        // Pads up to a multiple of four: 22 characters gain two '=', 23 gain one, and 24 gain
        // none.
        standard = standard.PadRight(standard.Length + (4 - standard.Length % 4) % 4, '=');
        return Convert.FromBase64String(standard);
    }

    /// <summary>The unpadded base64url of the given bytes - the exact inverse of <see cref="Decode"/>.</summary>
    public static string Encode(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Whether <paramref name="c"/> is one of the 64 base64url characters.</summary>
    private static bool IsAlphabet(char c) =>
        c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_';
}
