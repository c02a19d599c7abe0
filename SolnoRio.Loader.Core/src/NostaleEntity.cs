namespace SolnoRio.Loader.Core;

/// <summary>The game's entity kinds, as the server numbers them.</summary>
public static class NostaleEntity
{
    /// <summary>A player's character.</summary>
    public const int Player = 1;
}
