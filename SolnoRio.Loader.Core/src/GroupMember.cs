namespace SolnoRio.Loader.Core;

/// <summary>One member of the group and its place in the group's order.</summary>
public sealed record GroupMember(int Id, int Position);
