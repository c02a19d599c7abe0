namespace SolnoRio.Loader.Core.Licensing;

/// <summary>Decides what a verified manifest means for the running version.</summary>
public sealed class UpdateGate
{
    /// <summary>
    /// Required below the manifest's minimum, Available below its version, Unchanged otherwise: a
    /// release older than the running loader is never offered.
    /// </summary>
    public UpdateKind Decide(UpdateManifest manifest, SemVer running)
    {
        if (running.CompareTo(manifest.MinVersion) < 0) return UpdateKind.Required;
        return running.CompareTo(manifest.Version) < 0 ? UpdateKind.Available : UpdateKind.Unchanged;
    }
}
