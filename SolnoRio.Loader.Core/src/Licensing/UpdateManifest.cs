namespace SolnoRio.Loader.Core.Licensing;

/// <summary>A verified release manifest: what <see cref="ManifestVerifier"/> returns once the envelope's
/// signature, dates, plan, architecture and channel hold.</summary>
public sealed record UpdateManifest(
    long Sequence,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    string Channel,
    Plan Plan,
    string Architecture,
    SemVer Version,
    SemVer MinVersion,
    UpdateArtifact Installer);
