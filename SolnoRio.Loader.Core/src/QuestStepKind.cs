namespace SolnoRio.Loader.Core;

/// <summary>What a quest step asks for.</summary>
public enum QuestStepKind
{
    Kill,
    Capture,
    Collect,
    CollectFromObject,
    Bring,
    Talk,
    Wear,
    GoTo,
    Use,
    Inspect,
    TimeSpace,
    StartAct,
    Done,
    Unsupported,
}
