namespace SolnoRio.Loader.Core.GameData;

/// <summary>
/// Decodes the game's text files: 0xFF is a line break; any other byte starts a run whose length is its low seven
/// bits. With the high bit set the run holds two 4-bit-packed characters per byte, otherwise bytes XORed with 0x33.
/// </summary>
public static class NosTextCipher
{
    const byte Xor = 0x33;
    const byte LineBreak = 0xFF;
    const byte Packed = 0x80;

    /// <summary>The characters a packed nibble stands for: only a handful of characters appear in packed runs.</summary>
    static readonly byte[] PackedTable = " -.0123456789\n"u8.ToArray();

    public static byte[] Decrypt(ReadOnlySpan<byte> data)
    {
        var output = new List<byte>(data.Length);
        var i = 0;
        while (i < data.Length)
        {
            var head = data[i++];
            if (head == LineBreak)
            {
                output.Add((byte)'\n');     // the string ends and another begins; callers split on it
                continue;
            }

            // A head of 0x85 starts a packed run of five characters, and 0x05 starts five XORed
            // bytes. A count of zero consumes nothing.
            var count = head & 0x7F;
            if ((head & Packed) != 0)
            {
                // A run cut short by the end of the input stops without an error.
                while (count > 0 && i < data.Length)
                {
                    var pair = data[i++];
                    Unpack(pair >> 4, output);
                    // With an odd count, the low nibble of the last byte is left unused. For
                    // example, count 3 reads two bytes and emits three characters.
                    if (count > 1)
                        Unpack(pair & 0xF, output);
                    count -= 2;
                }
                continue;
            }

            while (count > 0 && i < data.Length)
            {
                output.Add((byte)(data[i++] ^ Xor));
                count--;
            }
        }

        return [.. output];
    }

    static void Unpack(int nibble, List<byte> output)
    {
        // Nibbles outside the table stand for nothing and are dropped.
        if (nibble >= 1 && nibble <= PackedTable.Length)
            output.Add(PackedTable[nibble - 1]);
    }
}
