namespace SolnoRio.Loader.Core.Licensing;

/// <summary>What a published release means for the running loader.</summary>
public enum UpdateKind
{
    /// <summary>The running version is the published one, or newer.</summary>
    Unchanged,

    /// <summary>A newer version is published.</summary>
    Available,

    /// <summary>The running version is below the release's minimum.</summary>
    Required,
}
