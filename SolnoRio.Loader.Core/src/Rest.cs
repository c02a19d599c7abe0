namespace SolnoRio.Loader.Core;

/// <summary>
/// When the character sits down to recover and when it stands up again. Every act it decides is
/// a "rest" request, which always names a posture.
/// </summary>
public static class Rest
{
    /// <summary>No sit follows a stand for an attacker before this has passed.</summary>
    public const long AttackedPauseMs = 10_000;

    /// <summary>No sit follows a sit that took too long, or that the game never showed, before this has passed.</summary>
    public const long GiveUpPauseMs = 30_000;

    /// <summary>A sit the game shows as standing is asked for again after this.</summary>
    public const long ProbeMs = 3_000;

    /// <summary>Sits sent without the game ever showing one before the rest gives up.</summary>
    public const int MaxSitsUnseen = 3;

    /// <summary>Whether a live character's HP or MP is under its threshold; an unread or dead vital never is.</summary>
    public static bool IsLow(RestOptions options, VitalField hp, VitalField mp)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (hp is not { Validity: FieldValidity.Valid, Value: { Current: > 0 } health })
            return false;
        // Compared without dividing: 299 of 1000 under 30 % is 29900 < 30000.
        return (options.HpBelow > 0 && health.Current * 100L < (long)options.HpBelow * health.Max)
            || (options.MpBelow > 0 && mp is { Validity: FieldValidity.Valid, Value: { Max: > 0 } mana }
                && mana.Current * 100L < (long)options.MpBelow * mana.Max);
    }

    /// <summary>
    /// Standing: sits when low, unless paused, attacked or drops wait. Sitting: stands when attacked,
    /// restored or sat past <see cref="RestOptions.MaxSitMs"/>; asks again for a sit the game shows
    /// as standing; sits the mates down once; otherwise keeps the turn.
    /// </summary>
    public static RestDecision Decide(RestOptions options, VitalField hp, VitalField mp, SceneContent scene, Position self,
        ActionContext context, RestMemory memory, long now, IReadOnlyCollection<long>? attackers, bool fighting,
        bool staying, bool? sitting, IReadOnlyList<int>? mates)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(memory);
        var attacked = fighting || attackers is { Count: > 0 };
        if (!memory.Sitting)
        {
            memory.WantsRest = IsLow(options, hp, mp);
            if (!memory.WantsRest) return Wait("health and mana are not low");
            if (now < memory.PausedUntilMs) return Wait("the rest is paused");
            if (attacked) return Wait("attacked: no sitting down");
            if (staying) return Wait("drops wait to be picked up");
            return new(EngineDecision.Act(AgentActRequest.RestAlone(context), "sit down to recover"), true);
        }

        memory.WantsRest = true;
        if (sitting == true) memory.SitsUnseen = 0;
        if (attacked) return Stand(context, "stand up: the character is attacked", AttackedPauseMs);
        if (hp is { Validity: FieldValidity.Valid, Value: { } health } && health.Current >= health.Max
            && mp is { Validity: FieldValidity.Valid, Value: { } mana } && mana.Current >= mana.Max)
        {
            memory.WantsRest = false;
            return Stand(context, "health and mana are restored", 0);
        }
        if (now - memory.SatAtMs > options.MaxSitMs) return Stand(context, "the rest took too long", GiveUpPauseMs);
        if (sitting == false)
        {
            if (memory.SitsUnseen >= MaxSitsUnseen)
                return Stand(context, "the game does not show the character sitting", GiveUpPauseMs);
            if (now - memory.LastProbeAtMs >= ProbeMs)
                return new(EngineDecision.Act(AgentActRequest.RestAlone(context), "sit down again: the game shows the character standing"), true);
        }
        if (mates is { Count: > 0 } && !memory.MatesSat)
            return new(EngineDecision.Act(AgentActRequest.RestMates(context), "sit the mates down too"), true);
        return new(EngineDecision.Wait("resting"), true);
    }

    private static RestDecision Wait(string reason) => new(EngineDecision.Wait(reason), false);

    private static RestDecision Stand(ActionContext context, string reason, long pauseAfterMs)
        => new(EngineDecision.Act(AgentActRequest.Rest(context, false), reason), false, pauseAfterMs);
}
