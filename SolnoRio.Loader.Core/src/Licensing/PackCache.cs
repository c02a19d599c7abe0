namespace SolnoRio.Loader.Core.Licensing;

// Verified capability-pack cache (<directory>\<name>.pack.json): the last signed pack is verified on every load
// against the given pins, so a cached pack never widens past what was last signed.
public sealed partial class PackCache(string directory)
{
    public void Save(string name, string envelopeJson)
    {
        // The name is checked before any path is built. It must be 2–40 characters from a–z, 0–9
        // and "-", starting with a letter, so it cannot carry separators or dots out of the
        // directory.
        if (!NamePattern().IsMatch(name)) throw new ArgumentException("not a pack name", nameof(name));
        Directory.CreateDirectory(directory);
        var file = Path.Combine(directory, name + ".pack.json");
        // Writing to a temporary file and then moving it with overwrite means a reader never sees
        // a half-written pack.
        var temporary = file + ".tmp";
        File.WriteAllText(temporary, envelopeJson);
        File.Move(temporary, file, overwrite: true);
    }

    public VerifiedPack Load(
        string name,
        DateTimeOffset now,
        PinnedKeys keys,
        Plan? plan = null,
        IReadOnlySet<string> capabilities = null)
    {
        var file = Path.Combine(directory, name + ".pack.json");
        // Returns null for a bad name, a missing file, a read error or a failed verification;
        // callers treat all of these as no pack.
        if (!NamePattern().IsMatch(name) || !File.Exists(file)) return null;
        try { return new PackVerifier(keys).Verify(File.ReadAllText(file), now, name, plan, capabilities); }
        catch (Exception error) when (error is LicenseException or IOException or UnauthorizedAccessException) { return null; }
    }

    // Remove one pack (null = all of them): called on sign-out and when an entitlement refresh no longer grants it
    public void Remove(string name = null)
    {
        if (!Directory.Exists(directory)) return;
        foreach (var file in Directory.EnumerateFiles(directory, name is null ? "*.pack.json" : name + ".pack.json"))
        {
            // A locked file is skipped so the remaining packs are still removed.
            try { File.Delete(file); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    [System.Text.RegularExpressions.GeneratedRegex("^[a-z][a-z0-9-]{1,39}$")]
    private static partial System.Text.RegularExpressions.Regex NamePattern();
}

/// <summary>
/// SyncPacksAsync only syncs or removes the pack names listed here.
/// </summary>
public static class KnownPacks
{
    // Pack name -> the capability granted with it
    public static IReadOnlyDictionary<string, string> Capabilities { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["quest-tuning"] = "quests",
            ["raid-presets"] = "raid"
        };
}
