namespace SolnoRio.Loader.Core;

/// <summary>What the accounts inside an event share about the ice they break, on a clock of their own.</summary>
public sealed class IcebreakerBoard(TimeProvider? clock)
{
    public TimeProvider Clock { get; } = clock ?? TimeProvider.System;
}
