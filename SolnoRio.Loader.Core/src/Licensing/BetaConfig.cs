using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SolnoRio.Loader.Core.Licensing;

/// <summary>The beta channel's coordinates and the keys its manifests may be signed with - parsed from beta.json.</summary>
/// <param name="ManifestUrl">Where the manifest lives - <c>{arch}</c> already filled in.</param>
/// <param name="ReportUrl">Where reports are sent - <see langword="null"/> when the file does not name one.</param>
/// <param name="ManifestKeys">The pinned public keys, keyed by the name the manifest signs with.</param>
public sealed record BetaSettings(Uri ManifestUrl, Uri? ReportUrl, PinnedKeys ManifestKeys);

/// <summary>
/// The embedded beta.json - a resource built into the assembly rather than a deployment artefact.
/// A build whose file cannot be parsed fails loudly instead of silently reading as having no beta
/// channel - reading mistakes have to be loud or they are indistinguishable from nothing being found.
/// </summary>
public static class BetaConfig
{
    public const string Channel = "beta";

    /// <summary>The largest manifest the client will download, so a hostile origin cannot exhaust memory.</summary>
    public const int MaxManifestBytes = 64 * 1024;

    /// <returns>The coordinates, or <see langword="null"/> when beta.json is not in the build at all.</returns>
    public static BetaSettings? Load(string architecture)
    {
        using Stream? json = typeof(BetaConfig).Assembly.GetManifestResourceStream("beta.json");
        // Null only when the resource is absent. A file that is present but malformed throws from
        // Parse.
        return json is null ? null : Parse(json, architecture);
    }

    /// <summary><paramref name="architecture"/> fills the <c>{arch}</c> token the origin uses for its own layout.</summary>
    /// <returns>The coordinates, or <see langword="null"/> when no key is pinned or the manifest url is missing or not https.</returns>
    public static BetaSettings? Parse(Stream json, string architecture)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;

        // A missing manifestKeys, a key that is not base64, or a name that appears twice all throw
        // here rather than returning null.
        PinnedKeys keys = new(
            root.GetProperty("manifestKeys").EnumerateObject().ToDictionary(item => item.Name, item =>
                Convert.FromBase64String(item.Value.GetString()!)));
        // A missing manifestUrl throws. A null, relative or non-https url returns null instead.
        if (!keys.Any || !Uri.TryCreate(
                root.GetProperty("manifestUrl").GetString()?.Replace("{arch}", architecture, StringComparison.Ordinal),
                UriKind.Absolute, out Uri? manifest) || manifest.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        // A missing or non-https reportUrl only leaves reports off; the manifest settings still
        // load.
        Uri? report = root.TryGetProperty("reportUrl", out JsonElement node)
            && Uri.TryCreate(node.GetString(), UriKind.Absolute, out Uri? value)
            && value.Scheme == Uri.UriSchemeHttps ? value : null;
        return new BetaSettings(manifest, report, keys);
    }
}
