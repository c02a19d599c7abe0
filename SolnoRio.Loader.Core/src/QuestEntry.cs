namespace SolnoRio.Loader.Core;

/// <summary>One journal quest: its slot, quest number, goal kind, whether it is finished and its five objectives.</summary>
public sealed record QuestEntry(int Slot, int Quest, int Goal, bool Finished, IReadOnlyList<QuestObjective> Objectives);
