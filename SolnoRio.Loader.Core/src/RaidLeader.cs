namespace SolnoRio.Loader.Core;

/// <summary>
/// Leads the raid of the event mode: while the character leads a raid, it invites each member of
/// the options that is in sight and not in the raid yet, one invitation a turn.
/// </summary>
public sealed class RaidLeader(RaidLeaderOptions options)
{
    /// <summary>The default wait before the same character is invited again.</summary>
    public const long InviteEveryMs = 10_000;

    private readonly Dictionary<int, long> _invitedAtMs = [];

    /// <summary>
    /// The invitation to send this turn, or null when there is none: the character leads no raid
    /// (<paramref name="raidMembers"/> is null), or every member is in, out of sight or was
    /// invited lately.
    /// </summary>
    public AgentActRequest? Turn(IReadOnlyList<int>? raidMembers, DialogShown? shown, SceneContent? scene, ActionContext context, long nowMs)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (raidMembers is null || scene is null)
        {
            return null;
        }

        foreach (var member in options.Members)
        {
            if (member == context.CharacterId || raidMembers.Contains(member) || scene.Players.All(player => player.Id != member) ||
                _invitedAtMs.TryGetValue(member, out var at) && nowMs - at < options.InviteEveryMs)
            {
                continue;
            }

            _invitedAtMs[member] = nowMs;
            return AgentActRequest.RaidInvite(context, member);
        }

        return null;
    }
}
