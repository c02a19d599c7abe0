namespace SolnoRio.Loader.Core.Licensing;

/// <summary>Runs a staged installer: the OS installer's part, given by the program.</summary>
public interface IUpdateApplier
{
    /// <summary>
    /// Starts the installer at <paramref name="stagedInstallerPath"/>, whose SHA-256 must be
    /// <paramref name="sha256"/>. Returns null once it is launched, or the reason it was not.
    /// </summary>
    string? Apply(string stagedInstallerPath, string sha256);
}
