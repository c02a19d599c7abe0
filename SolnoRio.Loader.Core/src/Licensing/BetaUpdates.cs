using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace SolnoRio.Loader.Core.Licensing;

/// <summary>
/// The beta channel's whole job in the core - fetch its manifest, verify it against the pinned keys
/// and the beta channel, and offer or stage the update. The admission decision is
/// <see cref="UpdateGate.Decide(UpdateManifest, SemVer)"/>'s.
/// </summary>
public sealed class BetaUpdates
{
    private BetaSettings _settings;
    private HttpClient _http;
    private string _architecture;
    private Plan _plan;
    private TimeProvider _time;

    public BetaUpdates(BetaSettings settings, HttpClient http, string architecture, Plan plan, TimeProvider time)
    {
        _settings = settings;
        _http = http;
        _architecture = architecture;
        _plan = plan;
        _time = time;
        // Resolving "./" against the manifest url drops its file name and keeps the trailing
        // slash, so relative assets resolve beside the manifest.
        DownloadRoot = new Uri(_settings.ManifestUrl, "./");
    }

    /// <summary>Where relative asset urls resolve - the manifest's own directory.</summary>
    public Uri DownloadRoot { get; }

    /// <summary>What the origin says the beta channel holds for this running loader.</summary>
    /// <returns>null when the origin has no manifest yet - that is a state, not an error.</returns>
    /// <exception cref="LicenseException">The manifest arrived but is not a valid, current, trusted beta release.</exception>
    public async Task<UpdateOffer?> CheckAsync(SemVer running, UpdateGate gate, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, _settings.ManifestUrl);
        using HttpResponseMessage response = await _http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

        // A 404 means nothing is published yet. Every other status but 200 is refused below.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        // After automatic redirects, the request's uri is the last one followed. So a redirect
        // away from the pinned url is refused even when it ends in a 200.
        if (response.StatusCode != HttpStatusCode.OK || response.RequestMessage?.RequestUri != _settings.ManifestUrl)
        {
            throw new LicenseException(
                LicenseFailure.UntrustedDownload, "The beta manifest answered " + (int)response.StatusCode + ".");
        }

        // The body is read only after the status checks, so an error body is never buffered.
        string text = await ReadCappedAsync(response, cancellationToken).ConfigureAwait(false);
        // The offer is built only if Verify returns for the current time, this plan, this
        // architecture and the beta channel.
        UpdateManifest manifest = new ManifestVerifier(_settings.ManifestKeys)
            .Verify(text, _time.GetUtcNow(), _plan, _architecture, BetaConfig.Channel);

        return new UpdateOffer(gate.Decide(manifest, running), manifest);
    }

    /// <summary>Fetches the verified manifest's installer into the staging directory - named by its sha256.</summary>
    public Task<string> DownloadAsync(UpdateOffer offer, string stagingDirectory, CancellationToken cancellationToken)
    {
        // The file name comes straight from the manifest's sha256 string, so each release stages
        // under its own name.
        string destination = Path.Combine(stagingDirectory, offer.Manifest.Installer.Sha256 + ".msi");

        // A lingering file only answers when it is the manifest's own: sha256 names it, the size
        // and its own sha256 confirm it - a truncated or changed file never counts as an answer.
        return File.Exists(destination) && new FileInfo(destination).Length == offer.Manifest.Installer.Size
            && string.Equals(Sha256Of(destination), offer.Manifest.Installer.Sha256, StringComparison.Ordinal)
            ? Task.FromResult(destination)
            : UpdateDownloader.DownloadAsync(_http, DownloadRoot, offer.Manifest, null, stagingDirectory, cancellationToken);
    }

    private static string Sha256Of(string path)
    {
        using FileStream file = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(file));
    }

    /// <summary>
    /// What bounds this fetch is <see cref="BetaConfig.MaxManifestBytes"/> of bytes read, not the
    /// Content-Length header - a chunked response carries none.
    /// </summary>
    private static async Task<string> ReadCappedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await using Stream body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using MemoryStream copy = new();
        // The cap is checked before each write, so the copy never exceeds 65,536 bytes. A body of
        // exactly 65,536 bytes passes; one more byte throws.
        byte[] buffer = new byte[8 * 1024];
        for (int read; (read = await body.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0;)
        {
            if (copy.Length + read > BetaConfig.MaxManifestBytes)
            {
                throw new LicenseException(LicenseFailure.TooLarge, "The beta manifest is too large.");
            }

            copy.Write(buffer, 0, read);
        }

        return System.Text.Encoding.UTF8.GetString(copy.ToArray());
    }
}
