namespace SolnoRio.Loader.Core;

/// <summary>The drops the accounts share out between them, on a clock of their own.</summary>
public sealed class DropBoard(TimeProvider? clock)
{
    public TimeProvider Clock { get; } = clock ?? TimeProvider.System;
}
