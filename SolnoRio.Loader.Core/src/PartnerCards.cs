namespace SolnoRio.Loader.Core;

/// <summary>The file the partners' specialist-card skills are remembered in, shared by every account.</summary>
public sealed class PartnerCards(string path)
{
    /// <summary>The one the dashboard set up; null before.</summary>
    public static PartnerCards? Shared { get; set; }

    public string Path { get; } = path;
}
