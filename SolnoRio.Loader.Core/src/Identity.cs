namespace SolnoRio.Loader.Core;

/// <summary>Who the agent's character is: its server id and level, and its name when the agent gives it.</summary>
public sealed record Identity(int Id, int Level)
{
    public string? Name { get; init; }
}
