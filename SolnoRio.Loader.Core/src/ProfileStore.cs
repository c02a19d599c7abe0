using System.IO;
using System.Text.Json;

namespace SolnoRio.Loader.Core;

/// <summary>
/// Remembers the choices made in the option window, so the next session starts where the last one ended.
/// Stored as values only, in a versioned JSON file. Read-only, secret and action settings are not saved.
/// </summary>
public sealed class ProfileStore
{
    public const string SchemaVersion = "solnorio.ui-profile/v1";

    /// <summary>
    /// The revision of the defaults this loader writes into every profile it saves.
    /// </summary>
    public const int DefaultsRevision = 6;

    /// <summary>
    /// When set, replaces the default folder of the settings files.
    /// </summary>
    public static string ProtectedDirectory { get; set; } = null;

    /// <summary>
    /// The folder the settings files live in.
    /// </summary>
    public static string DefaultFolder =>
        ProtectedDirectory ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "SolnoRio");

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public ProfileStore(string path = null)
    {
        Path = path ?? DefaultPath();
    }

    public string Path { get; }

    public static string DefaultPath() => System.IO.Path.Combine(DefaultFolder, "ui-profile.json");

    public IReadOnlyDictionary<string, JsonElement> Load()
    {
        // A missing file is a first run: every setting keeps its default.
        if (!File.Exists(Path)) return new Dictionary<string, JsonElement>();

        using var document = JsonFile.Parse(Path);
        var root = document.RootElement;
        // A file that exists but is not this schema throws instead of returning empty, so an
        // unreadable profile is never silently treated as a fresh one.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("schemaVersion", out var schema) ||
            schema.ValueKind != JsonValueKind.String ||
            schema.GetString() != SchemaVersion)
            throw new InvalidDataException($"Unsupported profile schema in {Path}.");

        var values = new Dictionary<string, JsonElement>();
        // A missing or non-object "values" gives an empty result rather than an error.
        if (root.TryGetProperty("values", out var saved) && saved.ValueKind == JsonValueKind.Object)
        {
            // Each value is cloned because the parsed document is disposed when Load returns, and
            // the elements read from it would not be usable after that.
            foreach (var item in saved.EnumerateObject()) values[item.Name] = item.Value.Clone();
        }

        // A setting that moved home keeps whatever was saved for it. A key already saved under its
        // new name wins: the new name is the one the loader reads from now on.
        foreach (var (from, to) in RenamedKeys)
        {
            // The old name is not removed, so both keys come back from Load and the old one is
            // written again by the next Save only if a setting still uses it.
            if (values.TryGetValue(from, out var old)) values.TryAdd(to, old);
        }

        // A profile saved before the current revision of the defaults loses the values whose defaults
        // changed, so the new defaults apply. A profile written now says which revision it holds, and
        // keeps everything.
        if (!(root.TryGetProperty("defaultsRevision", out var revision) &&
              revision.ValueKind == JsonValueKind.Number && revision.TryGetInt32(out var held) && held >= DefaultsRevision))
        {
            foreach (var key in RevisedDefaults) values.Remove(key);
        }

        return values;
    }

    // The settings whose defaults changed with the current revision.
    static readonly string[] RevisedDefaults =
    {
        "pickup.neutral", "pickup.radius", "security.onDeath",
        "combat.rotation", "combat.restWhenLow", "combat.restHp", "combat.restMp", "combat.restUntil",
        "combat.autoRevive", "combat.reviveDelay", "combat.petSupport", "combat.healer",
        "combat.healerHp", "combat.priority", "automatic.specialist"
    };

    static readonly (string From, string To)[] RenamedKeys =
    {
        ("combat.autoGroup", "automatic.group"),
        ("resistance.auto", "automatic.resistance"),
    };

    public void Save(IEnumerable<SectionViewModel> sections)
    {
        var values = new Dictionary<string, object>();
        foreach (var category in sections)
        {
        foreach (var setting in category.AllSettings)
        {
            if (setting.IsReadOnlySetting || setting.IsSecret || setting.IsAction) continue;
            // If two settings share a key, the one enumerated last is the one saved.
            values[setting.Key] = setting.GetValue();
        }
        }

        var directory = System.IO.Path.GetDirectoryName(Path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var temporary = Path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(
            new { schemaVersion = SchemaVersion, defaultsRevision = DefaultsRevision, values }, Indented));
        // Writing a temporary file and then moving it over the profile means a write that fails
        // partway leaves the previous profile untouched.
        File.Move(temporary, Path, true);
    }
}
