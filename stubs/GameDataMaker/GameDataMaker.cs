// Stand-in for the game client's data files: builds a made-up game folder in the game's formats
// from the readable source game-data.json, for the program and the tests to read.
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace SolnoRio.Loader.Stubs;

public static class GameDataMaker
{
    /// <summary>The characters a packed nibble stands for, from 1 on; every other character is XORed.</summary>
    const string Packable = " -.0123456789";

    /// <summary>
    /// Writes <c>NostaleData/NSgtdData.NOS</c> (the tables), <c>NSlangData_UK.NOS</c> (their texts) and
    /// <c>NSipData.NOS</c> (the icons) under <paramref name="folder"/>, from <paramref name="source"/> or the
    /// embedded game-data.json.
    /// </summary>
    public static void Make(string folder, string? source = null)
    {
        if (source is null)
        {
            using var stream = typeof(GameDataMaker).Assembly.GetManifestResourceStream("game-data.json")!;
            source = new StreamReader(stream).ReadToEnd();
        }
        using var json = JsonDocument.Parse(source);

        var texts = new StringBuilder();
        var tables = new List<(string, byte[])>();
        foreach (var table in json.RootElement.EnumerateObject().Where(table => table.Name.EndsWith(".dat")))
        {
            var text = new StringBuilder();
            if (table.Name == "script.dat")
                text.AppendJoin('\n', table.Value.EnumerateArray().Select(line => line.GetString())).Append('\n');
            else
                foreach (var record in table.Value.EnumerateArray())
                    Record(record, text, texts);
            tables.Add((table.Name, Encode(text.ToString())));
        }

        var data = Path.Combine(folder, "NostaleData");
        Directory.CreateDirectory(data);
        File.WriteAllBytes(Path.Combine(data, "NSgtdData.NOS"), Archive(tables));
        File.WriteAllBytes(Path.Combine(data, "NSlangData_UK.NOS"), Archive([("_code_uk.txt", Encode(texts.ToString()))]));
        File.WriteAllBytes(Path.Combine(data, "NSipData.NOS"), IconArchive(
            json.RootElement.GetProperty("icons").EnumerateArray().Select(icon => (
                icon.GetProperty("id").GetInt32(),
                Image(icon.GetProperty("width").GetInt32(), icon.GetProperty("height").GetInt32(),
                    [.. icon.GetProperty("pixels").EnumerateArray().Select(pixel => pixel.GetString()!)])))));
    }

    /// <summary>One record: its VNUM line, then a line per key; a text value becomes a key of the text table.</summary>
    static void Record(JsonElement record, StringBuilder table, StringBuilder texts)
    {
        foreach (var field in record.EnumerateObject())
        {
            switch (field.Value.ValueKind)
            {
                case JsonValueKind.String:
                    var key = string.Create(CultureInfo.InvariantCulture, $"zts{texts.Length}e");
                    texts.Append(key).Append('\t').Append(field.Value.GetString()).Append('\n');
                    table.Append(field.Name).Append('\t').Append(key).Append('\n');
                    break;
                case JsonValueKind.Array when field.Value.EnumerateArray().Any(value => value.ValueKind == JsonValueKind.Array):
                    foreach (var line in field.Value.EnumerateArray())
                        table.Append(field.Name).Append('\t').AppendJoin('\t', line.EnumerateArray().Select(Number)).Append('\n');
                    break;
                case JsonValueKind.Array:
                    table.Append(field.Name).Append('\t').AppendJoin('\t', field.Value.EnumerateArray().Select(Number)).Append('\n');
                    break;
                default:
                    table.Append(field.Name).Append('\t').Append(Number(field.Value)).Append('\n');
                    break;
            }
        }
        table.Append("END\n");
    }

    static string Number(JsonElement value) => value.GetInt32().ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The game's text encoding: a line break is the byte 0xFF; runs of <see cref="Packable"/> characters are packed
    /// two to a byte behind a head of 0x80 plus their count, and other runs are XORed with 0x33 behind their count.
    /// </summary>
    public static byte[] Encode(string text)
    {
        var bytes = Encoding.Latin1.GetBytes(text);
        var output = new List<byte>();
        var i = 0;
        while (i < bytes.Length)
        {
            if (bytes[i] == '\n')
            {
                output.Add(0xFF);
                i++;
                continue;
            }
            // A packed head of 0xFF would read as a line break, so packed runs stop at 126.
            var packed = Run(bytes, i, b => Packable.Contains((char)b), 126);
            if (packed > 0)
            {
                output.Add((byte)(0x80 | packed));
                for (var k = 0; k < packed; k += 2)
                    output.Add((byte)(Nibble(bytes[i + k]) << 4 | (k + 1 < packed ? Nibble(bytes[i + k + 1]) : 0)));
                i += packed;
                continue;
            }
            var plain = Run(bytes, i, b => b != '\n' && !Packable.Contains((char)b), 127);
            output.Add((byte)plain);
            output.AddRange(bytes.Skip(i).Take(plain).Select(b => (byte)(b ^ 0x33)));
            i += plain;
        }
        return [.. output];
    }

    static int Run(byte[] bytes, int start, Func<byte, bool> fits, int longest)
    {
        var end = start;
        while (end < bytes.Length && end - start < longest && fits(bytes[end]))
            end++;
        return end - start;
    }

    static int Nibble(byte b) => Packable.IndexOf((char)b) + 1;

    /// <summary>
    /// A game archive: the entry count, then per entry its number, the name's length, the Latin-1 name, a flag and
    /// the payload's length before the payload, all little-endian 4-byte values.
    /// </summary>
    public static byte[] Archive(IReadOnlyList<(string Name, byte[] Payload)> entries)
    {
        using var output = new MemoryStream();
        Int(output, entries.Count);
        for (var i = 0; i < entries.Count; i++)
        {
            var name = Encoding.Latin1.GetBytes(entries[i].Name);
            Int(output, i + 1);
            Int(output, name.Length);
            output.Write(name);
            Int(output, 1);
            Int(output, entries[i].Payload.Length);
            output.Write(entries[i].Payload);
        }
        return output.ToArray();
    }

    /// <summary>
    /// An icon image: the format byte 1, the width and height, the offset of the pixels (13, right after this
    /// header), then two bytes a pixel: blue and green, then red and alpha, four bits each.
    /// </summary>
    public static byte[] Image(int width, int height, IReadOnlyList<string> argb)
    {
        var image = new byte[13 + width * height * 2];
        image[0] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(1), (ushort)width);
        BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(3), (ushort)height);
        BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(9), 13);
        for (var p = 0; p < width * height; p++)
        {
            var pixel = Convert.ToUInt16(argb[p], 16);
            image[13 + p * 2] = (byte)pixel;              // green, blue
            image[13 + p * 2 + 1] = (byte)(pixel >> 8);   // alpha, red
        }
        return image;
    }

    /// <summary>
    /// The icon archive: a 16-byte title, the entry count at 0x10, a zero byte, from 0x15 an id and an offset per
    /// entry, then the entries: a 13-byte header (id, image length, stored length, method 1 for zlib) before the
    /// compressed image.
    /// </summary>
    public static byte[] IconArchive(IEnumerable<(int Id, byte[] Image)> icons)
    {
        var list = icons.ToList();
        using var output = new MemoryStream();
        output.Write("NT Data 13\0\0\0\0\0\0"u8);
        Int(output, list.Count);
        output.WriteByte(0);
        var index = output.Position;
        output.Write(new byte[list.Count * 8]);
        var offsets = new List<long>();
        foreach (var (id, image) in list)
        {
            offsets.Add(output.Position);
            using var packed = new MemoryStream();
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true))
                zlib.Write(image);
            Int(output, id);
            Int(output, image.Length);
            Int(output, (int)packed.Length);
            output.WriteByte(1);
            output.Write(packed.ToArray());
        }
        output.Position = index;
        for (var i = 0; i < list.Count; i++)
        {
            Int(output, list[i].Id);
            Int(output, (int)offsets[i]);
        }
        return output.ToArray();
    }

    static void Int(Stream output, int value)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(word, value);
        output.Write(word);
    }
}
