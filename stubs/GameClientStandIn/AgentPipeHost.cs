// Stand-in for the game client with its agent loaded: the agent's pipe, served for one process
// from a world. Each connection is answered line by line, one frame per message.
using System.IO.Pipes;
using System.Text;
using SolnoRio.Loader.Core;

namespace SolnoRio.Loader.Stubs;

public sealed class AgentPipeHost : IAsyncDisposable
{
    readonly CancellationTokenSource _stop = new();
    readonly Task _serving;

    /// <summary>Serves <paramref name="world"/> on the agent's pipe of the process name and id.</summary>
    public AgentPipeHost(World world, string processName, int processId)
    {
        World = world;
        PipeName = AgentClient.PipeName(processName, processId);
        var first = Listen();
        _serving = Task.Run(() => ServeAsync(first, _stop.Token));
    }

    public World World { get; }

    public string PipeName { get; }

    NamedPipeServerStream Listen() => new(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    async Task ServeAsync(NamedPipeServerStream listening, CancellationToken stop)
    {
        var connections = new List<Task>();
        try
        {
            while (true)
            {
                await listening.WaitForConnectionAsync(stop).ConfigureAwait(false);
                var connected = listening;
                listening = Listen();
                connections.Add(AnswerAsync(connected, stop));
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            await listening.DisposeAsync().ConfigureAwait(false);
            await Task.WhenAll(connections).ConfigureAwait(false);
        }
    }

    async Task AnswerAsync(NamedPipeServerStream pipe, CancellationToken stop)
    {
        await using (pipe.ConfigureAwait(false))
        {
            try
            {
                using var reader = new StreamReader(pipe, new UTF8Encoding(false), leaveOpen: true);
                while (await reader.ReadLineAsync(stop).ConfigureAwait(false) is { } line)
                {
                    await pipe.WriteAsync(Encoding.UTF8.GetBytes(World.Answer(line) + "\n"), stop).ConfigureAwait(false);
                    await pipe.FlushAsync(stop).ConfigureAwait(false);
                }
            }
            catch (Exception e) when (e is OperationCanceledException or IOException or ObjectDisposedException) { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync().ConfigureAwait(false);
        await _serving.ConfigureAwait(false);
        _stop.Dispose();
    }
}
