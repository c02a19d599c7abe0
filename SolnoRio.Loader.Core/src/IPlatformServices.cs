namespace SolnoRio.Loader.Core;

/// <summary>
/// The loader's side of the link to the game clients: whether an agent is still loaded in a game
/// process, and the frames of one attached agent. Reads and acts throw
/// <see cref="NotSupportedException"/> where the platform has no such signal, and
/// <see cref="InvalidOperationException"/>, <see cref="InvalidDataException"/>,
/// <see cref="IOException"/> or <see cref="TimeoutException"/> when the link fails.
/// </summary>
public interface IPlatformServices
{
    string PlatformName { get; }

    /// <summary>The ids of the running game clients; none where the platform cannot list them.</summary>
    IReadOnlyList<int> FindClients() => [];

    /// <summary>Attaches to the agent of the process: a new session each time.</summary>
    Task<AgentSession> AttachAsync(int processId, CancellationToken cancellationToken)
        => throw new NotSupportedException("This platform does not attach to game clients.");

    /// <summary>The folder the game client runs from, where its data is; null when it cannot be told.</summary>
    string? GameFolder(int processId) => null;

    /// <summary>Lets the session go.</summary>
    void Detach(AgentSession session)
    {
    }

    /// <summary>Sends one message of the session's process as it is and returns the answer.</summary>
    Task<System.Text.Json.JsonElement> DispatchAsync(AgentSession session, string json, CancellationToken cancellationToken)
        => throw new NotSupportedException("This platform sends no messages as they are.");

    /// <summary>The walkable cells of the map, as the agent sends them; null where it has none.</summary>
    Task<MapGrid?> GetMapGridAsync(AgentSession session, int map, CancellationToken cancellationToken)
        => Task.FromResult<MapGrid?>(null);

    /// <summary>Whether the agent's image is still mapped in the process.</summary>
    bool AgentImageMapped(int processId);

    /// <summary>The step a stuck unload of the agent is at, or null when none is.</summary>
    string? AgentUnloadStep(int processId);

    Task<AgentSnapshot> GetAgentStateAsync(AgentSession session, CancellationToken cancellationToken);

    Task<CharacterSnapshot> GetAgentCharacterAsync(AgentSession session, CancellationToken cancellationToken);

    Task<SceneSnapshot> GetAgentSceneAsync(AgentSession session, CancellationToken cancellationToken);

    /// <summary>The latest of a topic; the callers read "status".</summary>
    Task<ReceiveSnapshot> ReceiveAsync(AgentSession session, string topic, CancellationToken cancellationToken);

    Task<AgentActResult> ActAsync(AgentSession session, AgentActRequest request, CancellationToken cancellationToken);
}
