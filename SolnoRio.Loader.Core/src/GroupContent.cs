namespace SolnoRio.Loader.Core;

/// <summary>The character's group and its one to six members.</summary>
public sealed record GroupContent(int GroupId, IReadOnlyList<GroupMember> Members);
