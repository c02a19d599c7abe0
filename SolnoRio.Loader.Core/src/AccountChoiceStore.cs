using System.Text.Json;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The file the account choices are kept in. A missing file holds no choices; one that cannot be
/// read is an <see cref="InvalidDataException"/>, so it is not taken for empty and written over.
/// </summary>
public sealed class AccountChoiceStore(string path)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string Path { get; } = path;

    public AccountChoiceSet Load()
    {
        string text;
        try
        {
            text = File.ReadAllText(Path);
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return new AccountChoiceSet();
        }
        try
        {
            return JsonSerializer.Deserialize<AccountChoiceSet>(text, Json) ?? throw new InvalidDataException($"{Path} holds no choices.");
        }
        catch (JsonException error)
        {
            throw new InvalidDataException($"{Path} cannot be read: {error.Message}", error);
        }
    }

    /// <summary>Writes the choices over the file; throws when it cannot.</summary>
    public void Save(AccountChoiceSet choices)
    {
        ArgumentNullException.ThrowIfNull(choices);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
        File.WriteAllText(Path, JsonSerializer.Serialize(choices, Json));
    }
}
