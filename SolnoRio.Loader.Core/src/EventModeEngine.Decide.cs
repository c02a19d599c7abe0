using System;

namespace SolnoRio.Loader.Core;

public static partial class EventModeEngine
{
    /// <summary>
    /// One decision of the event mode. Below the level floor it stops; inside the event it has
    /// nothing to do (null), or stops when the options say so; past the give-up time it stops;
    /// otherwise it goes in by the invitation or by the gate.
    /// </summary>
    /// <remarks>
    /// The character counts as inside on the event map, or, when no event map is watched, on any
    /// map other than the one it stood on before it answered. Back on that map, the event is over
    /// and the next one is waited for. In a raid, the entry is looked for as long as
    /// <see cref="RaidEntryWindowMs"/>.
    /// </remarks>
    public static EngineDecision? Decide(
        EventModeOptions options, int level, int mapId, DialogShown? shown, SceneContent? scene,
        ActionContext context, Position self, EventMemory memory, long nowMs, bool inRaid)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(memory);
        if (level < options.MinLevel)
        {
            return EngineDecision.Stop(FormattableString.Invariant(
                $"the character is level {level}, the event needs level {options.MinLevel}"));
        }

        // Zero does not give up; the time counts from the first answer.
        if (options.GiveUpMs > 0 && memory.StartedAtMs is long started && nowMs - started >= options.GiveUpMs)
        {
            return EngineDecision.Stop("the event took too long: giving up on it");
        }

        var inside = options.EventMap != 0
            ? mapId == options.EventMap
            : memory.StartedAtMs is not null && memory.OutsideMap is int outside && mapId != outside;
        if (inside)
        {
            memory.InsideMap = mapId;
            return options.StopWhenDone ? EngineDecision.Stop("in the event map") : null;
        }

        if (memory.InsideMap is not null)
        {
            // Out again: that event is over, and the map the character is on now is outside.
            memory.InsideMap = null;
            memory.StartedAtMs = null;
            memory.JoinedType = null;
            memory.OutsideMap = null;
        }
        memory.OutsideMap ??= mapId;

        var asked = memory.GateStep;
        var decision = options.Invitation
            ? ByInvitation(
                inRaid ? options with { EntryWindowMs = Math.Max(options.EntryWindowMs, RaidEntryWindowMs) } : options,
                shown, context, memory, nowMs)
            : ByGate(options, scene, context, self, memory, nowMs);
        // A joined invitation, or the first entry confirmed at the gate, starts the event.
        if (options.Invitation ? memory.JoinedType is not null : asked == 2 && memory.GateStep == 0 && decision.Kind == EngineKind.Act)
        {
            memory.StartedAtMs ??= nowMs;
        }
        return decision;
    }
}
