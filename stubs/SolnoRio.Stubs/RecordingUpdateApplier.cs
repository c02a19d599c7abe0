// Stand-in for the OS installer (Windows Installer, msiexec): checks the staged installer's SHA-256
// and records the install it would run, without running anything.
using System.Security.Cryptography;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.Licensing;

namespace SolnoRio.Stubs;

/// <summary>An <see cref="IUpdateApplier"/> that refuses a missing or altered file and records the
/// installer command it would launch.</summary>
public sealed class RecordingUpdateApplier : IUpdateApplier
{
    private readonly List<string> _installs = [];

    /// <summary>The command lines it would have run, oldest first.</summary>
    public IReadOnlyList<string> Installs { get { lock (_installs) return [.. _installs]; } }

    public string? Apply(string stagedInstallerPath, string sha256)
    {
        if (!File.Exists(stagedInstallerPath)) return "the staged installer is missing.";
        string actual;
        using (var file = File.OpenRead(stagedInstallerPath))
            actual = Convert.ToHexStringLower(SHA256.HashData(file));
        if (!string.Equals(actual, sha256, StringComparison.Ordinal)) return "the staged installer does not match its hash.";
        var command = $"msiexec /i \"{stagedInstallerPath}\" /qb /l*v \"{Path.Combine(LoaderLog.Directory, "update.log")}\"";
        lock (_installs) _installs.Add(command);
        LoaderLog.Info("update.install", new { command, sha256 });
        return null;
    }
}
