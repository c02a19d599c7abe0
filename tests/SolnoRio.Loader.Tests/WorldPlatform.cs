using SolnoRio.Loader.Core;
using SolnoRio.Loader.Platform;
using SolnoRio.Loader.Stubs;

namespace SolnoRio.Loader.Tests;

/// <summary>
/// Game clients inside the test process: each <see cref="World"/> served by the stand-in's agent
/// pipe for a made-up process id, and reached through the program's own <see cref="AgentPlatform"/>,
/// so every read and act crosses the pipe as JSON frames. The platform lists the worlds served and
/// not closed as its running game clients.
/// </summary>
public sealed class WorldPlatform : IAsyncDisposable
{
    static int _lastId = 1_000_000_000;
    readonly List<AgentPipeHost> _hosts = [];
    readonly Dictionary<int, AgentPipeHost> _running = [];

    public WorldPlatform()
    {
        Platform = new("w" + Guid.NewGuid().ToString("N")[..10])
        {
            Processes = () =>
            {
                lock (_running)
                    return [.. _running.Keys.Order()];
            },
        };
    }

    /// <summary>The program's platform; its process name is this helper's own, so its pipes meet nobody else's.</summary>
    public AgentPlatform Platform { get; }

    /// <summary>Serves the world as a running game client, and gives its process id.</summary>
    public int Serve(World world)
    {
        int processId = Interlocked.Increment(ref _lastId);
        var host = new AgentPipeHost(world, Platform.ProcessName, processId);
        lock (_running)
        {
            _hosts.Add(host);
            _running[processId] = host;
        }
        return processId;
    }

    /// <summary>Serves the world and opens a session to it.</summary>
    public Task<AgentSession> AttachAsync(World world) => Platform.AttachAsync(Serve(world), CancellationToken.None);

    /// <summary>The game client of the process closes: its pipe goes and it is no longer listed.</summary>
    public async Task CloseAsync(int processId)
    {
        AgentPipeHost host;
        lock (_running)
        {
            host = _running[processId];
            _running.Remove(processId);
            _hosts.Remove(host);
        }
        await host.DisposeAsync();
    }

    public async ValueTask DisposeAsync()
    {
        Platform.Dispose();
        foreach (var host in _hosts)
            await host.DisposeAsync();
    }
}
