using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace SolnoRio.Loader.Core.GameData;

/// <summary>
/// Reads the named entries of a game archive: a 4-byte entry count, then for each entry a 4-byte value, a 4-byte
/// name length, the Latin-1 name, another 4-byte value and a 4-byte payload length followed by the payload.
/// Only the entries asked for are kept.
/// </summary>
public static class NosArchive
{
    const int MaxEntries = 4096;
    const int MaxNameLength = 260;

    public static IReadOnlyDictionary<string, byte[]> Read(Stream stream, IReadOnlySet<string> wanted)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(wanted);

        Span<byte> word = stackalloc byte[4];
        var count = ReadInt(stream, word);
        if (count is < 0 or > MaxEntries)
            throw new InvalidDataException("The archive entry count is outside the expected range.");

        var entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // Reading stops once every wanted name has been found, so trailing entries are never
        // touched. A repeated name replaces the earlier payload without counting twice.
        for (var i = 0; i < count && entries.Count < wanted.Count; i++)
        {
            // The value in front of the name length is read only to move past it.
            ReadInt(stream, word);
            var length = ReadInt(stream, word);
            if (length is < 1 or > MaxNameLength)
                throw new InvalidDataException("An archive entry name has an impossible length.");

            var name = new byte[length];
            stream.ReadExactly(name);

            ReadInt(stream, word);
            var payload = ReadInt(stream, word);
            // The length is checked against what is left of the stream, so a corrupt value fails
            // before anything is allocated. This needs a seekable stream with a known Length.
            if (payload < 0 || payload > stream.Length - stream.Position)
                throw new InvalidDataException("An archive entry is longer than the file.");

            var text = Encoding.Latin1.GetString(name);
            if (wanted.Contains(text))
            {
                var bytes = new byte[payload];
                stream.ReadExactly(bytes);
                entries[text] = bytes;
            }
            else
            {
                stream.Seek(payload, SeekOrigin.Current);       // don't buffer pages nobody asked for
            }
        }

        return entries;
    }

    static int ReadInt(Stream stream, Span<byte> word)
    {
        stream.ReadExactly(word);
        return BinaryPrimitives.ReadInt32LittleEndian(word);
    }
}

/// <summary>
/// The game's item icons, read on demand from an indexed archive and cached per id. Each entry has a 13-byte header
/// (decompressed length at 4, stored length at 8, compression method at 12: 0 raw, anything else zlib), and each
/// image stores two bytes per pixel, four bits to a channel.
/// </summary>
public sealed class ItemIconArchive
{
    const int CountOffset = 0x10;
    const int IndexOffset = 0x15;
    const int EntryHeaderLength = 13;
    const int ImageHeaderLength = 13;

    // An index that doesn't point at a real table must produce an unusable reader rather than thousands of entries
    // that read back as nothing.
    const int MaxEntries = 65536;

    // A bound past which no image has been seen: a width and a height are two whole bytes each.
    const int MaxSide = 512;

    // Every image examined carries this as its format byte — the ones that don't aren't images.
    const byte PixelFormat = 1;

    // How much longer than the largest possible image a stored entry may be.
    const int MaxStoredOverhead = 1024;

    readonly string _path;
    readonly IReadOnlyDictionary<int, long> _offsets;
    readonly Dictionary<int, ItemIconImage?> _cache = [];

    ItemIconArchive(string path, IReadOnlyDictionary<int, long> offsets)
    {
        _path = path;
        _offsets = offsets;
    }

    /// <summary>
    /// Opens the icon archive at <paramref name="path"/> and reads its index: the entry count at
    /// <see cref="CountOffset"/>, then from <see cref="IndexOffset"/> a 4-byte id and a 4-byte offset per entry.
    /// </summary>
    /// <exception cref="InvalidDataException">The count is out of range or the index runs past the file.</exception>
    public static ItemIconArchive Open(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var head = new byte[IndexOffset];
        stream.ReadExactly(head);

        var count = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(CountOffset));
        if (count is < 0 or > MaxEntries || IndexOffset + count * 8L > stream.Length)
            throw new InvalidDataException("The icon index does not fit the file.");

        var index = new byte[count * 8];
        stream.ReadExactly(index);
        var offsets = new Dictionary<int, long>(count);
        for (var i = 0; i < count; i++)
            offsets[BinaryPrimitives.ReadInt32LittleEndian(index.AsSpan(i * 8))] =
                BinaryPrimitives.ReadUInt32LittleEndian(index.AsSpan(i * 8 + 4));
        return new ItemIconArchive(path, offsets);
    }

    public int Count => _offsets.Count;

    /// <summary>The icon recorded under <paramref name="id"/>, or <c>null</c> when the archive has none or cannot read it.</summary>
    public ItemIconImage? Read(int id)
    {
        // One lock covers lookup, load and store, so each id is loaded once. An absent or
        // unreadable id is cached as null and never retried.
        lock (_cache)
        {
            if (_cache.TryGetValue(id, out var image))
                return image;

            image = _offsets.TryGetValue(id, out var offset) ? Load(id, offset) : null;
            _cache[id] = image;
            return image;
        }
    }

    ItemIconImage? Load(int id, long offset)
    {
        try
        {
            // Every load opens its own stream, so no handle stays open between reads. The share
            // flags let other processes write or delete the file meanwhile.
            using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            stream.Seek(offset, SeekOrigin.Begin);

            var header = new byte[EntryHeaderLength];
            stream.ReadExactly(header);

            // The unsigned lengths are cast to int, so values above int.MaxValue turn negative,
            // and the checks below reject them.
            var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
            var stored = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
            // This works out to 512 * 512 * 2 + 13 = 524,301 bytes.
            const int Maximum = MaxSide * MaxSide * 2 + ImageHeaderLength;
            if (length < ImageHeaderLength || length > Maximum
                || stored < 0 || stored > Maximum + MaxStoredOverhead
                || stored > stream.Length - stream.Position)
                return null;

            var raw = new byte[stored];
            stream.ReadExactly(raw);
            // With method 0 the stored bytes are the image itself, and the decompressed length
            // goes unused.
            if (header[12] == 0)
                return Decode(id, raw);

            using var inflate = new ZLibStream(new MemoryStream(raw), CompressionMode.Decompress);
            var data = new byte[length];
            // ReadExactly throws if the data inflates to fewer than length bytes, and the catch
            // turns that into null.
            inflate.ReadExactly(data);
            return Decode(id, data);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    static ItemIconImage? Decode(int id, byte[] raw)
    {
        if (raw.Length < ImageHeaderLength || raw[0] != PixelFormat)
            return null;

        var width = BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(1));
        var height = BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(3));
        // Pixel data starts at the offset held at byte 9, not directly after the header.
        var start = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(9));
        // Adding a long keeps start plus up to 524,288 pixel bytes from wrapping.
        if (width is < 1 or > MaxSide || height is < 1 or > MaxSide
            || start + (long)width * height * 2 > raw.Length)
            return null;

        // A 32 by 32 icon reads 2,048 stored bytes and fills 4,096 here.
        var bgra = new byte[width * height * 4];
        for (var i = 0; i < width * height; i++)
        {
            var first = raw[start + i * 2];
            var second = raw[start + i * 2 + 1];

            // Each byte holds two 4-bit channels, widened to eight bits apiece.
            bgra[i * 4] = (byte)((first & 0xF) * 0x11);
            // A first byte of 0xA7 gives 0x77 for the previous channel and 0xAA for this one.
            bgra[i * 4 + 1] = (byte)((first >> 4) * 0x11);
            bgra[i * 4 + 2] = (byte)((second & 0xF) * 0x11);
            bgra[i * 4 + 3] = (byte)((second >> 4) * 0x11);
        }

        return new ItemIconImage(id, width, height, bgra);
    }
}
