using SolnoRio.Loader.Core;
using SolnoRio.Loader.Platform;
using SolnoRio.Loader.Stubs;

namespace SolnoRio.Loader.Tests;

/// <summary>
/// Game clients inside the test process: each <see cref="World"/> served by the stand-in's agent
/// pipe for a made-up process id, and reached through the program's own <see cref="AgentPlatform"/>,
/// so every read and act crosses the pipe as JSON frames.
/// </summary>
public sealed class WorldPlatform : IAsyncDisposable
{
    static int _lastId = 1_000_000_000;
    readonly List<AgentPipeHost> _hosts = [];

    /// <summary>The program's platform; its process name is this helper's own, so its pipes meet nobody else's.</summary>
    public AgentPlatform Platform { get; } = new("w" + Guid.NewGuid().ToString("N")[..10]);

    /// <summary>Serves the world and opens a session to it.</summary>
    public Task<AgentSession> AttachAsync(World world)
    {
        int processId = Interlocked.Increment(ref _lastId);
        _hosts.Add(new AgentPipeHost(world, Platform.ProcessName, processId));
        return Platform.AttachAsync(processId, CancellationToken.None);
    }

    public async ValueTask DisposeAsync()
    {
        Platform.Dispose();
        foreach (var host in _hosts)
            await host.DisposeAsync();
    }
}
