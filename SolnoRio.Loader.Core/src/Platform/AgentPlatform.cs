using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using SolnoRio.Loader.Core;

namespace SolnoRio.Loader.Platform;

/// <summary>
/// The program's link to the game clients: finds the running ones by their process name, attaches
/// to one by opening the pipe its agent serves for that process, and reads and acts through JSON
/// frames over it. A session ends when its pipe closes, fails or falls out of step; a call on an
/// ended session throws <see cref="InvalidOperationException"/>.
/// </summary>
public sealed class AgentPlatform(string processName = AgentPlatform.GameClientName) : IPlatformServices, IDisposable
{
    /// <summary>The game client's own process name, what the program looks for unless set otherwise.</summary>
    public const string GameClientName = "NostaleClientX";

    readonly ConcurrentDictionary<AgentSession, AgentClient> _sessions = new(ReferenceEqualityComparer.Instance);

    /// <summary>The process name of the game clients, which also names their agents' pipes.</summary>
    public string ProcessName { get; } = processName;

    /// <summary>How long an attach or an answer may take.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(5);

    public string PlatformName => RuntimeInformation.OSDescription;

    /// <summary>Lists the running game clients' process ids instead of the processes of <see cref="ProcessName"/>, when given.</summary>
    public Func<IReadOnlyList<int>>? Processes { get; init; }

    /// <summary>The ids of the running game clients.</summary>
    public IReadOnlyList<int> FindClients()
    {
        if (Processes is { } listed)
            return listed();
        var processes = Process.GetProcessesByName(ProcessName);
        try
        {
            return [.. processes.Select(process => process.Id).Order()];
        }
        finally
        {
            foreach (var process in processes)
                process.Dispose();
        }
    }

    /// <summary>Opens the agent's pipe of the process: a new session each time.</summary>
    public async Task<AgentSession> AttachAsync(int processId, CancellationToken cancellationToken)
    {
        var client = await AgentClient.ConnectAsync(ProcessName, processId, Timeout, cancellationToken).ConfigureAwait(false);
        var session = new AgentSession(processId);
        _sessions[session] = client;
        LoaderLog.Info("agent.pipe.open", new { pid = processId });
        return session;
    }

    /// <summary>Closes the session's pipe.</summary>
    public void Detach(AgentSession session)
    {
        if (_sessions.TryRemove(session, out var client))
            client.Dispose();
    }

    /// <summary>Whether the session's pipe is still open.</summary>
    public bool IsOpen(AgentSession session) => _sessions.TryGetValue(session, out var client) && client.Open;

    /// <summary>
    /// Whether the process still runs with its agent in it: here, the process is alive and the
    /// agent's pipe is still there.
    /// </summary>
    public bool AgentImageMapped(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            if (process.HasExited)
                return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
        string name = AgentClient.PipeName(ProcessName, processId);
        return File.Exists(OperatingSystem.IsWindows() ? $@"\\.\pipe\{name}" : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name));
    }

    /// <summary>The folder the game client runs from: its working folder here, its program's folder on Windows.</summary>
    public string? GameFolder(int processId)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
                return new DirectoryInfo($"/proc/{processId}/cwd").ResolveLinkTarget(true)?.FullName;
            using var process = Process.GetProcessById(processId);
            return Path.GetDirectoryName(process.MainModule?.FileName);
        }
        catch (Exception error) when (error is IOException or ArgumentException or InvalidOperationException
            or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <summary>The agent's pipe shows no unload steps: none is ever stuck.</summary>
    public string? AgentUnloadStep(int processId) => null;

    public async Task<AgentSnapshot> GetAgentStateAsync(AgentSession session, CancellationToken cancellationToken) =>
        AgentSnapshot.Parse(await ReadAsync(session, new { schemaVersion = AgentClient.SchemaVersion, type = "read", frame = "agentState" }, cancellationToken).ConfigureAwait(false));

    public async Task<CharacterSnapshot> GetAgentCharacterAsync(AgentSession session, CancellationToken cancellationToken) =>
        CharacterSnapshot.Parse(await ReadAsync(session, new { schemaVersion = AgentClient.SchemaVersion, type = "read", frame = "characterSnapshot" }, cancellationToken).ConfigureAwait(false));

    public async Task<SceneSnapshot> GetAgentSceneAsync(AgentSession session, CancellationToken cancellationToken) =>
        SceneSnapshot.Parse(await ReadAsync(session, new { schemaVersion = AgentClient.SchemaVersion, type = "read", frame = "scene" }, cancellationToken).ConfigureAwait(false));

    public async Task<ReceiveSnapshot> ReceiveAsync(AgentSession session, string topic, CancellationToken cancellationToken) =>
        ReceiveSnapshot.Parse(await ReadAsync(session, new { schemaVersion = AgentClient.SchemaVersion, type = "receive", topic }, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Reads a <c>mapGrid</c> frame: the map's cells row by row, '1' walkable, '0' not; null where
    /// the agent has no grid of that map.
    /// </summary>
    public async Task<MapGrid?> GetMapGridAsync(AgentSession session, int map, CancellationToken cancellationToken)
    {
        var frame = await ReadAsync(session, new { schemaVersion = AgentClient.SchemaVersion, type = "read", frame = "mapGrid", map }, cancellationToken).ConfigureAwait(false);
        try
        {
            if (!FrameParsing.Is(frame, "type", "mapGrid"u8))
                throw new InvalidDataException($"Expected a map grid frame, got: {frame}");
            var grid = FrameParsing.Observed(frame.GetProperty("grid"), value => new MapGrid(
                CharacterSnapshot.Range(value, "width", 0, 32767), CharacterSnapshot.Range(value, "height", 0, 32767),
                [.. value.GetProperty("cells").GetString()!.Select(cell => cell == '1')]));
            return grid.HasValue ? grid.Value : null;
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            throw new InvalidDataException($"The map grid is outside the contract: {ex.Message}", ex);
        }
    }

    public async Task<AgentActResult> ActAsync(AgentSession session, AgentActRequest request, CancellationToken cancellationToken)
    {
        var frame = await ReadAsync(session, request.ToFrame(AgentClient.SchemaVersion), cancellationToken).ConfigureAwait(false);
        try
        {
            if (!FrameParsing.Is(frame, "type", "actResult"u8))
                throw new InvalidDataException($"Expected an act result frame, got: {frame}");
            return new AgentActResult(frame.GetProperty("sent").GetBoolean(), FrameParsing.Text(frame, "reason"));
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException)
        {
            throw new InvalidDataException($"The act result is outside the contract: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Sends one message of the session's process as it is and returns the answer; an error frame
    /// throws like any other.
    /// </summary>
    public Task<JsonElement> DispatchAsync(AgentSession session, string json, CancellationToken cancellationToken) =>
        ExchangeAsync(session, json, cancellationToken);

    async Task<JsonElement> ReadAsync(AgentSession session, object request, CancellationToken cancellationToken) =>
        await ExchangeAsync(session, JsonSerializer.Serialize(request, AgentClient.Json), cancellationToken).ConfigureAwait(false);

    // The agent answers what it cannot with an error frame: a topic it does not watch is one this
    // platform has no signal of, anything else a failed call.
    async Task<JsonElement> ExchangeAsync(AgentSession session, string json, CancellationToken cancellationToken)
    {
        if (!_sessions.TryGetValue(session, out var client))
            throw new InvalidOperationException($"The session of process {session.ProcessId} has ended.");
        JsonElement frame;
        try
        {
            frame = await client.ExchangeAsync(json, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (!client.Open && _sessions.TryRemove(session, out _))
            {
                client.Dispose();
                LoaderLog.Info("agent.pipe.closed", new { pid = session.ProcessId });
            }
        }
        if (FrameParsing.Is(frame, "type", "error"u8))
        {
            string reason = FrameParsing.Text(frame, "reason") ?? "";
            throw reason == "unsupported_topic"
                ? new NotSupportedException($"The agent of process {session.ProcessId} has no such topic.")
                : new InvalidOperationException($"The agent of process {session.ProcessId} refused the request: {reason}");
        }
        return frame;
    }

    public void Dispose()
    {
        foreach (var session in _sessions.Keys)
            Detach(session);
    }
}
