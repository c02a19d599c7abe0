namespace SolnoRio.Loader.Core;

/// <summary>When a ticked skill is cast: the kind of condition picked for it and its value.</summary>
public sealed record SkillCondition(string Kind, int Value);
