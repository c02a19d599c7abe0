namespace SolnoRio.Loader.Core;

/// <summary>The built-in tasks file the bot groups are read from.</summary>
public sealed class BotGroupFile(string path)
{
    public string Path { get; } = path;
}
