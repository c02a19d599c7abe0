namespace SolnoRio.Loader.Core;

/// <summary>Responder rules for raid and event invitations: which modes may answer an invitation,
/// which stop reasons came from a security block, and whether a stopped run may resume.</summary>
public static class EventCall
{
    /// <summary>True for modes whose wait may hear a raid or event call; Events, Raids, LoD and Arena never do.</summary>
    public static bool Answers(string mode) => mode is not ("Events" or "Raids" or "LoD" or "Arena");

    /// <summary>Prefix of a stop reason that marks a security-blocked stop.</summary>
    private const string SecuritySource = "security:";

    /// <summary>True only for a security-blocked stop.</summary>
    public static bool StoppedBySecurity(string reason) => reason.StartsWith(SecuritySource, StringComparison.Ordinal);

    /// <summary>True unless the stop was security-blocked or failed.</summary>
    public static bool ResumesAfter(string reason)
        => !reason.StartsWith(SecuritySource, StringComparison.Ordinal)
        && !reason.StartsWith("failed:", StringComparison.Ordinal);

    /// <summary>True while the status shows the Instant Combat's invitation (type 1), as <see cref="Invited"/> hears it.</summary>
    public static bool InstantCombatCalls(ReceiveSnapshot seen, int map) => Invited(seen, [1], map) is not null;

    /// <summary>The first of the given invitation types the current dialog invites to, or null. Only
    /// heard while on, outside a raid and a room, off map 150, and for a dialog at most a minute old.</summary>
    public static int? Invited(ReceiveSnapshot seen, System.Collections.Generic.IReadOnlyList<int> types, int map = 0)
    {
        ArgumentNullException.ThrowIfNull(seen);
        ArgumentNullException.ThrowIfNull(types);
        // Any one of these conditions means no invitation is reported.
        if (!seen.On || seen.Raid is not null || RoomEngine.InRoom(seen.Room) || map == 150) return null;
        var shown = seen.Dialog;
        // A dialog exactly 60000 ms old is still accepted.
        if (shown is null || shown.AgeMs > EventModeEngine.InvitationAgeMs) return null;
        // Follows the order of types, not of the dialog. The nullable cast makes no match return
        // null rather than 0.
        return types.Cast<int?>().FirstOrDefault(type => shown.InvitesTo(type!.Value));
    }
}
