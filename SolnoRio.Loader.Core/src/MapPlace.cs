namespace SolnoRio.Loader.Core;

/// <summary>The map the character stands on, and the channel when the agent gives it.</summary>
public sealed record MapPlace(int Id)
{
    public int? Channel { get; init; }
}
