namespace SolnoRio.Loader.Core;

/// <summary>One objective's progress; -1 marks an unused value.</summary>
public sealed record QuestObjective(int Current, int Maximum);
