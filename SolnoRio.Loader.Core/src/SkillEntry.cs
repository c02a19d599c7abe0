namespace SolnoRio.Loader.Core;

/// <summary>One skill on the character's bar: what it is, how it is cast, its reach and cost, and whether it cools down.</summary>
public sealed record SkillEntry(
    int VNum, int CastId, int Range, int MpCost, bool OnCooldown, int TargetMode, int TargetSide, int Zone);
