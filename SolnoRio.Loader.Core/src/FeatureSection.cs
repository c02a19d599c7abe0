namespace SolnoRio.Loader.Core;

/// <summary>One page of the feature catalogue: its id, its title (for a bot mode, the mode's own name)
/// and the heading it sits under; its subtitle, the page it is nested in, whether any code reads its
/// settings yet, and its groups of settings.</summary>
public sealed record FeatureSection(string Id, string Title, FeatureCategory Category)
{
    public string Subtitle { get; init; } = string.Empty;
    public string? ParentId { get; init; }
    public bool Available { get; init; }
    public IReadOnlyList<FeatureGroup> Groups { get; init; } = [];
}
