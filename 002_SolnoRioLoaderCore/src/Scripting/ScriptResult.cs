namespace SolnoRio.Loader.Core.Scripting;

/// <summary>How a script ran: whether it went through to its end.</summary>
public sealed record ScriptResult(bool Completed);
