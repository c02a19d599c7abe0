/*
 * Shared enums, one asynchronous step delegate and two event-pack constants used across the loader
 * core. No enum member sets an explicit value, so each member's underlying number follows its
 * declaration order, starting at zero.
 */
namespace SolnoRio.Loader.Core;

public enum AgentLink
{
    Detached,
    Attaching,
    Attached,
    Detaching,
}

public enum ArenaOutcome
{
    Won,
    Lost,
    Draw,
}

public enum AutoUseStat
{
    Hp,
    Mp,
    Effect,
}

public enum BehaviourRank
{
    Specialist,
    Fight,
    Rejoin,
    QuestSupport,
    LevelTrip,
    Mode,
}

/// <summary>
/// A step is awaited for a BehaviourTick and is handed the caller's cancellation token.
/// </summary>
public delegate Task<BehaviourTick> BehaviourStep(CancellationToken cancellationToken);

public enum ChatKind
{
    Private,
    GameMaster,
    Speech,
    SpeakerItem,
}

public enum DialogAnswerKind
{
    Press,
    Read,
    Choice,
    Unknown,
}

public enum DiscordResult
{
    Sent,
    RateLimited,
    Rejected,
    Failed,
}

public enum EngineKind
{
    Act,
    Wait,
    Stop,
}

/// <summary>
/// These are const fields, so referencing assemblies copy the values at build time and must be
/// rebuilt after a change.
/// </summary>
public static class EventPackDefaults
{
    public const int RetreatHpPercent = 40;
    public const int SiegeCount = 4;
}

public enum FeatureCategory
{
    BotMode,
    Automatic,
    Security,
    Cheat,
    General,
}

public enum FeaturePhase
{
    Wired,
    P2,
    P3,
    P4,
    P5,
    Rejected,
}

public enum FeatureTier
{
    Free,
    Premium,
    Rejected,
}

public enum FieldValidity
{
    Valid,
    Stale,
    Unknown,
    Rejected,
}
