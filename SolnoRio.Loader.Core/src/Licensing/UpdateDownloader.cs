using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace SolnoRio.Loader.Core.Licensing;

/// <summary>
/// Fetches a verified manifest's installer into the staging directory as <c>&lt;sha256&gt;.msi</c>,
/// through <c>&lt;sha256&gt;.part</c>, and keeps it only when its size and SHA-256 are the manifest's.
/// </summary>
public static class UpdateDownloader
{
    /// <returns>The path of the staged installer.</returns>
    /// <exception cref="LicenseException">The download left the root's host, ran past the size, or
    /// is not the file the manifest names.</exception>
    public static async Task<string> DownloadAsync(HttpClient http, Uri root, UpdateManifest manifest, string? bearer,
        string stagingDirectory, CancellationToken cancellationToken)
    {
        var installer = manifest.Installer;
        if (installer.Size > ManifestVerifier.MaxInstallerBytes)
            throw new LicenseException(LicenseFailure.TooLarge, "The installer is too large.");

        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(root, installer.Path));
        if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // A redirect, or a final address on another host, is refused like any other answer but 200.
        if (response.StatusCode != HttpStatusCode.OK || response.RequestMessage?.RequestUri?.Host != root.Host)
            throw new LicenseException(LicenseFailure.UntrustedDownload, "The installer download answered " + (int)response.StatusCode + ".");
        if (response.Content.Headers.ContentLength > installer.Size)
            throw new LicenseException(LicenseFailure.TooLarge, "The installer is larger than the manifest says.");

        Directory.CreateDirectory(stagingDirectory);
        var part = Path.Combine(stagingDirectory, installer.Sha256 + ".part");
        var staged = Path.Combine(stagingDirectory, installer.Sha256 + ".msi");
        string digest;
        long length = 0;
        await using (var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            for (int read; (read = await body.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0;)
            {
                // Counted as read, so a body without Content-Length is bounded too.
                length += read;
                if (length > installer.Size)
                {
                    file.Close();
                    File.Delete(part);
                    throw new LicenseException(LicenseFailure.TooLarge, "The installer is larger than the manifest says.");
                }
                hash.AppendData(buffer, 0, read);
                await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
            digest = Convert.ToHexStringLower(hash.GetHashAndReset());
        }

        if (length != installer.Size || !string.Equals(digest, installer.Sha256, StringComparison.Ordinal))
        {
            File.Delete(part);
            throw new LicenseException(LicenseFailure.UntrustedDownload, "The installer is not the one the manifest names.");
        }
        File.Move(part, staged, overwrite: true);
        return staged;
    }
}
