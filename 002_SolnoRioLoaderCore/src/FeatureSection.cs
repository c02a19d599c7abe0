namespace SolnoRio.Loader.Core;

/// <summary>One page of the feature catalogue: its id, its title (for a bot mode, the mode's own name)
/// and the heading it sits under.</summary>
public sealed record FeatureSection(string Id, string Title, FeatureCategory Category);
