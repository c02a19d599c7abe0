namespace SolnoRio.Loader.Core;

/// <summary>
/// The loader's handle on the agent of one attached game process; a new attach gives a new one,
/// so sessions compare by reference.
/// </summary>
public sealed class AgentSession(int processId)
{
    public int ProcessId { get; } = processId;
}
