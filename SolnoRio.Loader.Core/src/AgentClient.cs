using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using SolnoRio.Loader.Platform;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The loader's end of one agent's pipe: one JSON frame per line each way, a request answered by
/// one frame. Every frame carries <see cref="SchemaVersion"/>; an answer of another schema, a pipe
/// that closes and an answer that does not come in time end the link (the pipe is out of step).
/// </summary>
public sealed class AgentClient : IDisposable
{
    /// <summary>The frame schema this loader speaks.</summary>
    public const string SchemaVersion = "1";

    /// <summary>The serializer options of every message to the agent.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    readonly Stream _pipe;
    readonly StreamReader _reader;
    readonly SemaphoreSlim _gate = new(1, 1);
    bool _closed;

    AgentClient(int processId, Stream pipe, TimeSpan timeout)
    {
        ProcessId = processId;
        Timeout = timeout;
        _pipe = pipe;
        _reader = new StreamReader(pipe, new UTF8Encoding(false));
    }

    public int ProcessId { get; }

    /// <summary>How long an answer may take.</summary>
    public TimeSpan Timeout { get; }

    /// <summary>False once the pipe has closed, failed or fallen out of step.</summary>
    public bool Open => !_closed;

    /// <summary>The pipe's name for a game process: the process name the loader looks for and its id.</summary>
    public static string PipeName(string processName, int processId) => $"{processName}.agent.{processId}";

    /// <summary>Opens the agent's pipe of the process; <see cref="TimeoutException"/> when nobody serves it in time.</summary>
    public static async Task<AgentClient> ConnectAsync(string processName, int processId, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var pipe = new NamedPipeClientStream(".", PipeName(processName, processId), PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        return new AgentClient(processId, pipe, timeout);
    }

    /// <summary>Writes one message and reads the answer, a frame of this schema.</summary>
    public async Task<JsonElement> ExchangeAsync(string json, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_closed)
                throw new IOException($"The agent's pipe of process {ProcessId} is closed.");
            byte[] request = Encoding.UTF8.GetBytes(json + "\n");
            string? line;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(Timeout);
                try
                {
                    await _pipe.WriteAsync(request, timeout.Token).ConfigureAwait(false);
                    await _pipe.FlushAsync(timeout.Token).ConfigureAwait(false);
                    line = await _reader.ReadLineAsync(timeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    Close();
                    throw new TimeoutException($"The agent of process {ProcessId} did not answer within {Timeout.TotalMilliseconds} ms.");
                }
                catch (OperationCanceledException)
                {
                    // A request given up half way leaves its answer in the pipe.
                    Close();
                    throw;
                }
                catch (IOException)
                {
                    Close();
                    throw;
                }
            }
            if (line is null)
            {
                Close();
                throw new IOException($"The agent's pipe of process {ProcessId} closed.");
            }
            PipeStats.Add(ProcessId, request.Length, Encoding.UTF8.GetByteCount(line) + 1);
            JsonElement frame;
            try
            {
                using var document = JsonDocument.Parse(line);
                frame = document.RootElement.Clone();
            }
            catch (JsonException e)
            {
                Close();
                throw new InvalidDataException($"The agent of process {ProcessId} sent a frame that is not JSON.", e);
            }
            if (!FrameParsing.Is(frame, "schemaVersion", Encoding.UTF8.GetBytes(SchemaVersion)))
            {
                Close();
                throw new InvalidDataException($"The agent of process {ProcessId} speaks another schema than {SchemaVersion}.");
            }
            return frame;
        }
        finally
        {
            _gate.Release();
        }
    }

    void Close()
    {
        _closed = true;
        _pipe.Dispose();
    }

    public void Dispose()
    {
        _closed = true;
        _reader.Dispose();
        _pipe.Dispose();
    }
}
