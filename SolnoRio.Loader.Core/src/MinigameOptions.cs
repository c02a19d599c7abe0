namespace SolnoRio.Loader.Core;

/// <summary>
/// What a minigame run is asked to do: which building's game, the reward level to take, how many
/// games to play, how long each one is played and the score that ends one early (zero for none).
/// </summary>
public sealed record MinigameOptions( string Game, int Level, int Rounds, int PlaySeconds = MinigameOptions.DefaultPlaySeconds, int StopScore = 0 )
{
    public const int DefaultPlaySeconds = 180;

    public const int MinPlaySeconds = 10;

    public const int MaxPlaySeconds = 600;

    public const int MaxRounds = 100;

    public const int MaxStopScore = 1000000;

    /// <summary>The options themselves when every value is in range, otherwise an error naming the value.</summary>
    public MinigameOptions Checked()
    {
        // These names must match what the window reports as its game, or Decide stops at the first
        // beat.
        if ( Game is not ( "stoneQuarry" or "sawMill" or "shootingRange" or "fishPond" ) )
        {
            throw new ArgumentException( "Minigame: unknown game." );
        }
        // The level picks the reward button, which Claim lowers to the level offered.
        if ( Level is < 1 or > 5 )
        {
            throw new ArgumentException( "Minigame: the target level is 1 to 5." );
        }
        if ( Rounds < 1 || Rounds > MaxRounds )
        {
            throw new ArgumentException( $"Minigame: the rounds are 1 to {MaxRounds}." );
        }
        if ( PlaySeconds < MinPlaySeconds || PlaySeconds > MaxPlaySeconds )
        {
            throw new ArgumentException( $"Minigame: playing lasts {MinPlaySeconds} to {MaxPlaySeconds} seconds." );
        }
        // Zero means playing is never cut short by score.
        if ( StopScore < 0 || StopScore > MaxStopScore )
        {
            throw new ArgumentException( $"Minigame: the score to stop at is 0 to {MaxStopScore}." );
        }
        // The same instance is returned, so a call can be chained.
        return this;
    }
}
