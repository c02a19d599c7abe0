using System.Text.Json;

namespace SolnoRio.Loader.Core;

/// <summary>Reads a JSON file the loader keeps.</summary>
public static class JsonFile
{
    /// <summary>The file, parsed; a file that is not JSON throws <see cref="InvalidDataException"/>.</summary>
    public static JsonDocument Parse(string path)
    {
        var bytes = File.ReadAllBytes(path);
        try
        {
            return JsonDocument.Parse(bytes);
        }
        catch (JsonException error)
        {
            throw new InvalidDataException($"{path} is not JSON: {error.Message}", error);
        }
    }
}
