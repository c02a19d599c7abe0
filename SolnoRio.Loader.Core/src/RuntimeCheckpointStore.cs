using System.Text.Json;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The file the runtime checkpoint is kept in, one entry per character id, so a restarted loader
/// puts each character back on its trip and keeps its errands' waits.
/// </summary>
public sealed class RuntimeCheckpointStore(string path)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>How old an entry may be and still be put back; a live character's entry is taken again every minute.</summary>
    public static TimeSpan MaxAge { get; } = TimeSpan.FromMinutes(10);

    public string Path { get; } = path;

    /// <summary>The entries taken at most <see cref="MaxAge"/> before <paramref name="now"/>; none without a readable file.</summary>
    public IEnumerable<KeyValuePair<long, CheckpointEntry>> Load(DateTimeOffset now)
    {
        Dictionary<long, CheckpointEntry>? entries;
        try
        {
            entries = JsonSerializer.Deserialize<Dictionary<long, CheckpointEntry>>(File.ReadAllText(Path), Json);
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return [];
        }
        catch (JsonException error)
        {
            LoaderLog.Info("checkpoint.unreadable", new { Path, error.Message });
            return [];
        }
        return [.. (entries ?? []).Where(entry => now - entry.Value.SavedAt <= MaxAge)];
    }

    /// <summary>Writes the entries over the file; throws when it cannot.</summary>
    public void Save(IReadOnlyDictionary<long, CheckpointEntry> entries)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
        File.WriteAllText(Path, JsonSerializer.Serialize(entries, Json));
    }
}
