namespace SolnoRio.Loader.Core.Scripting;

/// <summary>How a script ran: whether it went through to its end, and if not, the step it stopped at and why.</summary>
public sealed record ScriptResult(bool Completed)
{
    public string? StoppedAt { get; init; }

    public string? Reason { get; init; }
}
