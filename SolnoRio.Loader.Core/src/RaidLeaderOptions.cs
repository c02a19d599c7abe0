namespace SolnoRio.Loader.Core;

/// <summary>
/// The raid the character leads in the event mode: the characters it invites, by their server id,
/// and how far apart two invitations of the same character are.
/// </summary>
public sealed record RaidLeaderOptions(IReadOnlyList<int> Members, long InviteEveryMs = RaidLeader.InviteEveryMs);
