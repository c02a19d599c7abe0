namespace SolnoRio.Loader.Core;

/// <summary>One titled group of settings on a page.</summary>
public sealed record FeatureGroup(string Title, IReadOnlyList<FeatureSetting> Settings);
