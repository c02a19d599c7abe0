namespace SolnoRio.Loader.Core;

/// <summary>
/// What the engine remembers from one beat to the next, with every wait kept as a time on the
/// clock the host gave.
/// </summary>
public sealed class MinigameMemory
{
    /// <summary>Games of the selected level that have been played.</summary>
    public int Games { get; set; }

    /// <summary>Games that reached the selected level.</summary>
    public int Reached { get; set; }

    /// <summary>Whether the engine already let go of the play key for this game.</summary>
    public bool Released { get; set; }

    /// <summary>Whether this reward window was already counted, so a window seen twice counts once.</summary>
    public bool Counted { get; set; }

    /// <summary>Whether the player finished the number of games asked, and the next press closes the window.</summary>
    public bool Finishing { get; set; }

    /// <summary>The phase seen last, so entering one phase restarts its waits.</summary>
    public string? LastPhase { get; set; }

    /// <summary>When the phase last changed, in milliseconds on the clock the host gave.</summary>
    public long PhaseSinceMs { get; set; }

    /// <summary>When the game window closed, for the bounded wait and the stop after it.</summary>
    public long ClosedSinceMs { get; set; } = -1;

    /// <summary>When the game started being played, for the longest play a run allows.</summary>
    public long PlayingSinceMs { get; set; } = -1;

    /// <summary>When a button was last pressed, so one is not pressed every beat while the window waits.</summary>
    public long LastButtonAtMs { get; set; } = long.MinValue / 4;

    /// <summary>Whether the last press was answered as sent, which decides how soon a button may be pressed again.</summary>
    public bool LastPressSent { get; set; }

    /// <summary>A press whose answer has not come back yet.</summary>
    public bool PressPending { get; set; }

    /// <summary>Buttons the agent answered as pressed.</summary>
    public int Presses { get; set; }

    /// <summary>Buttons the agent refused.</summary>
    public int Refusals { get; set; }

    /// <summary>When the unreadable window started waiting, for the bounded wait after it.</summary>
    public long UnreadableSinceMs { get; set; } = -1;

    /// <summary>Settles the press in flight against what the host answered.</summary>
    public void Answered( bool sent )
    {
        // Play presses never set PressPending, so their answers change no counter here.
        if ( !PressPending )
        {
            return;
        }
        PressPending = false;
        LastPressSent = sent;
        if ( sent )
        {
            Presses++;
        }
        else
        {
            Refusals++;
        }
    }
}

/// <summary>
/// Plays the minigame of a production building for a number of rounds: enters and starts each
/// game, plays it for its time or until its score, takes the reward of the level asked, and closes
/// the window once the rounds are played.
/// </summary>
public static class MinigameEngine
{
    /// <summary>How long a missing window or a missing reward level is waited for before the run stops.</summary>
    public const int WindowWaitMs = 30000;

    /// <summary>
    /// How long a game may stay between two stages, or go on after the play key was let go, before
    /// the run stops.
    /// </summary>
    public const int EndWaitMs = 180000;

    /// <summary>How far apart two presses are after the last one was not answered as sent.</summary>
    public const int ButtonEveryMs = 1500;

    /// <summary>
    /// How far apart two presses are after the last one was answered as sent, so the game has time
    /// to take the button.
    /// </summary>
    public const int PressRetryMs = 10000;

    /// <summary>Presses answered as sent in one phase before the run stops.</summary>
    public const int MaxPresses = 2;

    /// <summary>Presses the agent refuses in one phase before the run stops.</summary>
    public const int MaxRefusals = 5;

    /// <summary>
    /// The voucher item the game asks about before it gives a reward. The bot does not answer that
    /// question, so a run with a voucher in the bags stops before it is asked, with the item named.
    /// </summary>
    public const int RewardVoucher = 1270;

    /// <summary>How long a reward is waited for.</summary>
    public const int NoRewardWaitMs = 30000;

    /// <summary>The game's name as the player knows it, for the run logs.</summary>
    public static string Title( string game ) => game switch
    {
        "stoneQuarry" => "Stone Quarry",
        "sawMill" => "Saw Mill",
        "shootingRange" => "Shooting Range",
        "fishPond" => "Fish Pond",
        _ => game,
    };

    /// <summary>One beat's decision from what the run remembers and what the window shows.</summary>
    public static EngineDecision Decide( MinigameOptions options, MinigameContent? shown, ActionContext context, MinigameMemory memory, long nowMs, IReadOnlyList<BagContent>? bags = null )
    {
        ArgumentNullException.ThrowIfNull( options );
        ArgumentNullException.ThrowIfNull( context );
        ArgumentNullException.ThrowIfNull( memory );
        var done = $"{memory.Games} game(s) played, {memory.Reached} at the target level";

        // A window missing its game or its phase is handled as closed.
        if ( shown is null || !shown.Open || shown.Game is null || shown.Phase is null )
        {
            // After the finish press, a closing window is the normal end of the run.
            if ( memory.Finishing )
            {
                return EngineDecision.Stop( $"done: {done}" );
            }
            // -1 means no wait is running. The first closed beat starts the 30 s wait, and an open
            // window clears it so each closing gets its own wait.
            memory.ClosedSinceMs = memory.ClosedSinceMs < 0 ? nowMs : memory.ClosedSinceMs;
            return nowMs - memory.ClosedSinceMs > WindowWaitMs
                ? EngineDecision.Stop( $"the window of a production building is not open: open the {Title( options.Game )} in the game first" )
                : EngineDecision.Wait( $"waiting for the window of the building" );
        }
        memory.ClosedSinceMs = -1;
        if ( shown.Game != options.Game )
        {
            return EngineDecision.Stop( $"the {Title( shown.Game )} is open, the page asks for the {Title( options.Game )}" );
        }
        // Counters are per phase, so MaxPresses and MaxRefusals start over in each phase.
        // LastPressSent is cleared so the first press of a phase waits only ButtonEveryMs.
        if ( shown.Phase != memory.LastPhase )
        {
            memory.LastPhase = shown.Phase;
            memory.PhaseSinceMs = nowMs;
            memory.Presses = 0;
            memory.Refusals = 0;
            memory.LastPressSent = false;
        }

        return shown.Phase switch
        {
            // The entry window before a game.
            "entry" => memory.Games < options.Rounds
                ? Press( AgentActRequest.MinigameButton( context, "enter", 0 ), "entering the game",
                    "the game does not start from its entry window: are the production points used up?", memory, nowMs )
                : EngineDecision.Stop( $"done: {done}" ),
            // The game is ready to be played: start it.
            "ready" => memory.Games < options.Rounds
                ? Start( context, memory, nowMs )
                : EngineDecision.Stop( $"done: {done}" ),
            "playing" => Play( options, shown, context, memory, nowMs ),
            "between" => nowMs - memory.PhaseSinceMs > EndWaitMs
                ? EngineDecision.Stop( $"the game stays between two stages" )
                : EngineDecision.Wait( $"the game is between two stages" ),
            "score" => Press( AgentActRequest.MinigameButton( context, "score", 0 ), $"sending the score {shown!.Score}",
                "the score window does not take its button", memory, nowMs ),
            "result" => Claim( options, shown!, context, memory, nowMs, bags ),
            // The reward was given: go on with the next game or close the window.
            "rewardDelivered" => Next( options, context, memory, nowMs, done ),
            _ => EngineDecision.Wait( $"waiting for the game" ),
        };
    }

    /// <summary>Starts a new game, forgetting what the last one left behind.</summary>
    private static EngineDecision Start( ActionContext context, MinigameMemory memory, long nowMs )
    {
        // Counted is cleared here so the next result window counts this game once.
        memory.PlayingSinceMs = -1;
        memory.Released = false;
        memory.Counted = false;
        return Press( AgentActRequest.MinigameStart( context ), "starting the game", "the game does not start", memory, nowMs );
    }

    /// <summary>
    /// Plays for the level's play time and stops at the level's score.
    /// When there is no score to stop at, the rule says to stop once the time is up without watching
    /// the score.
    /// </summary>
    private static EngineDecision Play( MinigameOptions options, MinigameContent shown, ActionContext context, MinigameMemory memory, long nowMs )
    {
        // The play clock starts on the first "playing" beat and is cleared only by Start.
        memory.PlayingSinceMs = memory.PlayingSinceMs < 0 ? nowMs : memory.PlayingSinceMs;
        var playedMs = nowMs - memory.PlayingSinceMs;
        // With PlaySeconds at 180, time is up at 180000 ms. A StopScore of zero leaves only the
        // time.
        var enough = playedMs >= options.PlaySeconds * 1000L || options.StopScore > 0 && shown.Score >= options.StopScore;
        if ( !enough )
        {
            // Returns Act without Press, so it bypasses the press spacing and the per-phase
            // limits.
            return EngineDecision.Act( AgentActRequest.MinigamePlay( context, true ), "playing the game" );
        }
        // The key is let go once, and the beats after that only wait.
        if ( !memory.Released )
        {
            memory.Released = true;
            return EngineDecision.Act( AgentActRequest.MinigamePlay( context, false ), $"enough at {shown.Score} points: letting the game end" );
        }
        // The deadline counts from the start of play even when the score ended it early. For
        // example, 180 s of play plus EndWaitMs stops at 360 s.
        return playedMs <= options.PlaySeconds * 1000L + EndWaitMs
            ? EngineDecision.Wait( $"letting the game end, {shown.Score} points" )
            : EngineDecision.Stop( $"the game does not end after the keys stopped" );
    }

    /// <summary>
    /// Counts the game once, then takes the reward of the level the character set, or of the level
    /// offered when that is lower. A voucher in the bags stops the run instead, because the game
    /// would ask about it first.
    /// </summary>
    private static EngineDecision Claim( MinigameOptions options, MinigameContent shown, ActionContext context, MinigameMemory memory, long nowMs, IReadOnlyList<BagContent>? bags )
    {
        // A missing level is read as zero, which counts toward Games but not toward Reached.
        var offered = shown.Level ?? 0;
        if ( !memory.Counted )
        {
            memory.Counted = true;
            memory.Games++;
            memory.Reached += offered >= options.Level ? 1 : 0;
        }
        // The wait counts from the start of the result phase, not from this beat.
        if ( offered == 0 )
        {
            return nowMs - memory.PhaseSinceMs <= WindowWaitMs
                ? EngineDecision.Wait( $"no reward level for this game" )
                : EngineDecision.Stop( $"the game gave no reward level and its window stays open" );
        }
        // A voucher in the bags makes the game ask a question the bot never answers: say so before the
        // press, with the item, rather than sending it and waiting for nothing.
        if ( bags is not null && bags.Any( bag => bag.Items.Any( item => item.VNum == RewardVoucher ) ) )
        {
            return EngineDecision.Stop( $"a reward voucher (item {RewardVoucher}) is in the bags: the game asks whether to use it before it gives the reward, and the bot does not answer that question yet. Take the reward by hand, then put the voucher away or use it" );
        }
        // For example, asking for level 4 when 3 is offered presses the level 3 button.
        var button = Math.Min( options.Level, offered );
        return Press( AgentActRequest.MinigameButton( context, "claim", button ), $"taking the reward of level {button}",
            "the reward window does not take its button", memory, nowMs );
    }

    /// <summary>
    /// After a reward: the next game of the run, or closing the window once the rounds are played.
    /// </summary>
    private static EngineDecision Next( MinigameOptions options, ActionContext context, MinigameMemory memory, long nowMs, string done )
    {
        // Games already includes the game just claimed, because Claim counted it.
        if ( memory.Games >= options.Rounds )
        {
            // Set before the press, so a window that closes afterwards ends the run as done.
            memory.Finishing = true;
            return Press( AgentActRequest.MinigameButton( context, "finish", 0 ), $"closing the game: {done}", "the reward window does not close", memory, nowMs );
        }
        return Press( AgentActRequest.MinigameButton( context, "continue", 0 ), "playing again", "the reward window does not go on", memory, nowMs );
    }

    /// <summary>
    /// Presses a game button, spaced out from the last press: at most two presses answered as
    /// pressed and at most five refused in one phase before the run stops.
    /// </summary>
    private static EngineDecision Press( AgentActRequest request, string reason, string stuck, MinigameMemory memory, long nowMs )
    {
        // A press that went through gets time to be taken by the game; a refused one is tried again sooner.
        if ( nowMs - memory.LastButtonAtMs < ( memory.LastPressSent ? PressRetryMs : ButtonEveryMs ) )
        {
            // The last press time is kept only when a press goes out, so waiting here does not
            // extend the gap.
            return EngineDecision.Wait( memory.LastPressSent ? $"waiting for the game to take the button" : $"the last button is taking effect" );
        }
        // The limits are checked after the spacing, so a stuck phase stops one interval after its
        // last press.
        if ( memory.Presses >= MaxPresses || memory.Refusals >= MaxRefusals )
        {
            return EngineDecision.Stop( stuck );
        }
        // Marks the press in flight, so Answered settles this press and no other.
        memory.PressPending = true;
        // The start value far below zero lets the first press go at once. Taking a quarter of
        // long.MinValue keeps nowMs minus it from overflowing.
        memory.LastButtonAtMs = nowMs;
        return EngineDecision.Act( request, reason );
    }
}
