namespace SolnoRio.Loader.Core;

/// <summary>
/// The dialog on screen, from the status topic: its sequence (what an answer quotes), age, kind,
/// topic and argument, whether it can be answered and has a NO, the invitation type it carries and
/// its text.
/// </summary>
public sealed record DialogShown(
    uint Sequence, long AgeMs, DialogAnswerKind Kind, string Topic, string Argument, bool Answerable, bool HasDeny,
    int? Type, string? Message)
{
    /// <summary>Whether the dialog is an invitation of this type.</summary>
    public bool InvitesTo(int invitationType) => Type == invitationType;

    /// <summary>Whether the dialog's text names the character.</summary>
    public bool Names(string name) => Message is not null && Message.Contains(name, StringComparison.Ordinal);

    /// <summary>Whether the text names one of them; true for an empty list, which asks for nobody.</summary>
    public bool Names(IReadOnlyList<string> names) => names.Count == 0 || names.Any(Names);
}
