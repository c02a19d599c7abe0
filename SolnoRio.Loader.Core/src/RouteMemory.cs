namespace SolnoRio.Loader.Core;

/// <summary>The file the time-space routes are remembered in, on a clock of their own.</summary>
public sealed class RouteMemory(string path, TimeProvider? clock)
{
    public string Path { get; } = path;

    public TimeProvider Clock { get; } = clock ?? TimeProvider.System;
}
