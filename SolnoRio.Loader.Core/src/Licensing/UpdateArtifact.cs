namespace SolnoRio.Loader.Core.Licensing;

/// <summary>The installer a manifest names: its file name, lowercase-hex SHA-256, size in bytes and
/// its path relative to the download root.</summary>
public sealed record UpdateArtifact(string Name, string Sha256, long Size, string Path);
