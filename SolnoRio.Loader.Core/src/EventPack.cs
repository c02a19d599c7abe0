namespace SolnoRio.Loader.Core;

/// <summary>The file of the events' own settings, beside the settings file.</summary>
public sealed class EventPack(string path)
{
    public string Path { get; } = path;
}
