using System;
using System.Linq;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The order of the characters that start together: the first of a group gets 0, the next
/// 1 and so on. A start more than a minute after the last one begins a new group.
/// </summary>
public sealed class EntryOrder
{
    /// <summary>Starts closer together than this belong to the same group.</summary>
    public const long SameStartMs = 60_000;

    /// <summary>
    /// The count of starts in the current group. Next returns it minus one, so the first start of a
    /// group yields 0.
    /// </summary>
    private int _next;

    /// <summary>
    /// The gap is measured from the previous start, not the first one, so a chain of close starts
    /// stays one group. For example, starts at 0 s, 30 s and 50 s give 0, 1 and 2, and a start at
    /// 120 s gives 0 again.
    /// </summary>
    public int Next(long nowMs)
    {
        _next = nowMs - _lastMs > SameStartMs ? 1 : _next + 1;
        _lastMs = nowMs;
        return _next - 1;
    }

    /// <summary>
    /// Half of long.MinValue keeps nowMs - _lastMs from overflowing for any non-negative time, and
    /// it makes the first gap exceed SameStartMs, so the first call begins a group.
    /// </summary>
    private long _lastMs = long.MinValue / 2;
}

/// <summary>Where one character stands with the event.</summary>
public sealed class EventMemory
{
    public int? OutsideMap { get; set; }
    /// <summary>
    /// While this is null, the runner lets the raid leader act before the engine.
    /// </summary>
    public int? InsideMap { get; set; }

    /// <summary>When the character came next to the gate NPC, null while it is not there.</summary>
    public long? AtGateSinceMs { get; set; }

    /// <summary>Until when the character keeps on trying to go in once it is chosen.</summary>
    public long EntryUntilMs { get; set; }

    /// <summary>
    /// Counts answers to one invitation sequence in invitation mode, and full talk-ask-confirm
    /// rounds in gate mode.
    /// </summary>
    public int Tries { get; set; }
    /// <summary>
    /// Cycles 0, 1, 2 (talk, ask, confirm). Only the confirm step adds a try.
    /// </summary>
    public int GateStep { get; set; }

    /// <summary>The time before the next question to the NPC.</summary>
    public long AskAgainAtMs { get; set; }

    /// <summary>The invitation that was already answered, its sequence.</summary>
    public long LastInvitation { get; set; }

    /// <summary>The event that was already joined, its type.</summary>
    public int? JoinedType { get; set; }

    /// <summary>When the event was answered.</summary>
    public long? StartedAtMs { get; set; }
}

/// <summary>
/// The event mode of the loader: moves a character into an event map, either by taking the
/// invitation of the game or by opening the way with the NPC of the map.
///
/// This is the logic alone. The loader passes what the game said and where it is, and stores
/// the result in the behavior.
/// </summary>
public static partial class EventModeEngine
{
    /// <summary>How close a character has to stand to the NPC before talking to it.</summary>
    public const int TalkRange = 3;

    /// <summary>The wait before the same question.</summary>
    public const long AskAgainMs = 30_000;

    /// <summary>The wait between the two things that open the way in.</summary>
    public const long GateStepMs = 2_000;

    /// <summary>The times the way is opened before giving up.</summary>
    public const int MaxGateTries = 20;

    /// <summary>The times the same invitation is answered.</summary>
    public const int MaxTries = 5;

    /// <summary>An invitation shown longer ago than this is not answered: the event is over.</summary>
    public const long InvitationAgeMs = 60_000;

    /// <summary>How long one answered event may last.</summary>
    public const long EntryWindowMs = 300_000;

    /// <summary>How long raids are looked for.</summary>
    public const long RaidEntryWindowMs = 1_800_000;

    /// <summary>The entity kind of an NPC.</summary>
    private const int NpcEntityKind = 2;

    /// <summary>
    /// Answers one invitation sequence at most MaxTries times, 6 s apart. A new sequence resets the
    /// count.
    /// </summary>
    private static EngineDecision ByInvitation(
        EventModeOptions options, DialogShown? shown, ActionContext context, EventMemory memory, long nowMs)
    {
        // Null or empty falls back to the single InvitationType. Casting to int? lets FirstOrDefault
        // give null on no match instead of 0, which could be a real type.
        var types = options.InvitationTypes is { Count: > 0 } listed ? listed : [options.InvitationType];
        var type = shown is null
            ? null
            : types.Cast<int?>().FirstOrDefault(candidate => shown.InvitesTo(candidate!.Value));
        // Age is inclusive: an AgeMs of 60 000 is still answered, 60 001 is not.
        if (shown is null || type is null || shown.AgeMs > InvitationAgeMs ||
            !shown.Names(options.RaidLeaders ?? []))
        {
            return EngineDecision.Wait("waiting for the invitation");
        }

        // An invitation of another event while the entry of the joined one still runs: the
        // answer already given is waited on when the new one ranks as high.
        if (memory.JoinedType is int joined && type != joined && nowMs < memory.EntryUntilMs &&
            Rank(type.Value) >= Rank(joined))
        {
            return EngineDecision.Wait("the invitation of another event was answered: waiting to be moved");
        }

        // The entry window is renewed by every accepted invitation, including those that then wait
        // below.
        memory.JoinedType = type;
        memory.EntryUntilMs = nowMs + options.EntryWindowMs;
        if (shown.Sequence == memory.LastInvitation && nowMs < memory.AskAgainAtMs)
        {
            // Answered just before: asking again would press the answer a second time.
            return EngineDecision.Wait("the invitation was answered: waiting to be moved");
        }

        if (shown.Sequence != memory.LastInvitation)
        {
            memory.Tries = 0;
        }
        // After five answers to the same sequence, it stays silent until a different sequence
        // arrives.
        if (memory.Tries >= MaxTries)
        {
            return EngineDecision.Wait("the invitation was not taken: waiting for the next one");
        }

        memory.LastInvitation = shown.Sequence;
        memory.Tries++;
        // With 6 s between answers, five answers span at least 24 s.
        memory.AskAgainAtMs = nowMs + 6_000;
        return EngineDecision.Act(
            AgentActRequest.EventRegister(context, shown.Sequence),
            "answer yes to the invitation");
    }

    /// <summary>
    /// Inside the entry window, a new type is ignored when its rank is at least the joined one's.
    /// So with type 5 joined, a type 1 invitation is answered, but with type 1 joined, a type 5 one
    /// waits.
    /// </summary>
    private static int Rank(int type) => type == 1 ? 0 : 1; // any other type over type 1

    private static EngineDecision ByGate(
        EventModeOptions options, SceneContent? scene, ActionContext context, Position self, EventMemory memory, long nowMs)
    {
        // Picks the nearest NPC with the gate number when several are in sight.
        var npc = scene?.Npcs
            .Where(npc => npc.VNum == options.GateNpc)
            .OrderBy(npc => Distance(self, npc))
            .FirstOrDefault();
        if (npc is null)
        {
            return EngineDecision.Wait("the gate NPC is not in sight: stand near it");
        }

        // Out of range it only walks and leaves memory untouched, so the entry delay counts from
        // arrival.
        if (Distance(self, npc) > TalkRange)
        {
            return EngineDecision.Act(AgentActRequest.Walk(context, npc.X, npc.Y), "walk to the gate NPC");
        }

        // This method never clears it, so stepping away and back does not restart the delay.
        memory.AtGateSinceMs ??= nowMs;
        // With TankEntryDelayMs of 30 000, the tank waits 30 s after arriving. A delay of 0 passes
        // at once.
        if (nowMs - memory.AtGateSinceMs < options.EntryDelayMs)
        {
            return EngineDecision.Wait("the tank goes in last");
        }

        if (nowMs < memory.AskAgainAtMs)
        {
            return EngineDecision.Wait("the way in was asked: waiting to be moved");
        }

        // A round takes about 2 + 2 + 30 = 34 s, so 20 rounds stop after roughly 11 minutes.
        if (memory.Tries >= MaxGateTries)
        {
            return EngineDecision.Stop("the gate did not let the character in: check the hours and the family");
        }

        switch (memory.GateStep)
        {
            case 0:
                memory.GateStep = 1;
                memory.AskAgainAtMs = nowMs + GateStepMs;
                return EngineDecision.Act(AgentActRequest.NpcRequest(context, npc.Id), "talk to the gate NPC");
            case 1:
                memory.GateStep = 2;
                memory.AskAgainAtMs = nowMs + GateStepMs;
                return EngineDecision.Act(
                    AgentActRequest.NpcRun(context, options.GateRunType, 0, 2, npc.Id),
                    "ask the gate NPC to enter");
            default:
                memory.GateStep = 0;
                memory.Tries++;
                memory.AskAgainAtMs = nowMs + AskAgainMs;
                return EngineDecision.Act(
                    AgentActRequest.NpcRun(context, options.GateRunType, 1, 2, npc.Id),
                    "confirm the entry");
        }
    }

    /// <summary>
    /// Chebyshev distance: from (10,10), an NPC at (13,12) is 3 away and can be talked to, while
    /// one at (14,10) is 4 away.
    /// </summary>
    private static int Distance(Position self, NearbyNpc npc) =>
        Math.Max(Math.Abs(self.X - npc.X), Math.Abs(self.Y - npc.Y));
}
