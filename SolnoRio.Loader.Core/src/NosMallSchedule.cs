namespace SolnoRio.Loader.Core;

/// <summary>The file the NosMall bonus times are kept in.</summary>
public sealed class NosMallSchedule(string path)
{
    public string Path { get; } = path;
}
