using System.Text.Json;

namespace SolnoRio.Loader.Core.Licensing;

// How the connection settings reach a client: embedded in the loader build (licensing.json) and, where allowed,
// overridable with a file path in an environment variable.
public static class LicensingConfig
{
    public const string DevelopmentFileVariable = "SOLNORIO_LICENSING_DEV";

    // Dev/test only: when allowed, the development settings file wins over the embedded one. This build keeps it off.
    public static bool DevelopmentOverrideAllowed => false;

    // The settings embedded in this build ("unconfigured" when the build has none).
    public static string EmbeddedState()
    {
        using var stream = typeof(LicensingConfig).Assembly.GetManifestResourceStream("licensing.json");
        // The architecture passed here has no effect on the result, because StateOf reads only
        // ServiceUrl and Issuer.
        return StateOf(stream is null ? null : Parse(stream, "win-x64"));
    }

    // The state shown so a build pointed at placeholder hosts is not mistaken for a working one: production is
    // a real HTTPS host with its sign-in at the bare origin, both under one licensing service.
    public static string StateOf(LicensingSettings settings)
    {
        if (settings is null) return "unconfigured";

        static bool Placeholder(string host) =>
            host.EndsWith(".example", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".invalid", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            host is "127.0.0.1";

        var issuerValid = Uri.TryCreate(settings.Issuer, UriKind.Absolute, out var issuer) &&
                          issuer.Scheme == Uri.UriSchemeHttps &&
                          !Placeholder(issuer.Host) &&
                          issuer.Host.Equals(settings.ServiceUrl.Host, StringComparison.OrdinalIgnoreCase) &&
                          issuer.AbsolutePath == "/" &&     // sign-in opens the bare origin
                          !settings.Issuer.EndsWith('/');
        return settings.ServiceUrl.Scheme == Uri.UriSchemeHttps && !Placeholder(settings.ServiceUrl.Host) && issuerValid
            ? "configured"
            : "unconfigured";
    }

    // ServiceUrl/Issuer and the keys come from the file; the architecture is passed on to the settings.
    // A development file set outside an installed copy wins over the embedded settings; malformed files fail
    // closed instead of silently falling back to the embedded set.
    public static LicensingSettings Load(
        bool installedCopy,
        string architecture,
        Func<string, string> environment = null)
    {
        environment ??= Environment.GetEnvironmentVariable;
        // An installed copy never reads the variable. While DevelopmentOverrideAllowed is false,
        // no copy does, so Load always uses the embedded resource.
        var developmentFile = installedCopy || !DevelopmentOverrideAllowed
            ? null
            : environment(DevelopmentFileVariable);
        // Relative paths, UNC paths and missing files fall through to the embedded settings
        // instead of failing.
        if (!string.IsNullOrWhiteSpace(developmentFile) && IsDrivePath(developmentFile) && File.Exists(developmentFile))
        {
            try
            {
                using var external = File.OpenRead(developmentFile);
                return Parse(external, architecture);
            }
            catch (Exception error) when (error is IOException or JsonException or KeyNotFoundException
                or FormatException or InvalidOperationException)
            {
                // Not configured (null) is what the build already means; fail closed on a broken override file
                return null;
            }
        }

        using var stream = typeof(LicensingConfig).Assembly.GetManifestResourceStream("licensing.json");
        return stream is null ? null : Parse(stream, architecture);
    }

    public static LicensingSettings Parse(Stream json, string architecture)
    {
        using var root = JsonDocument.Parse(json);
        var element = root.RootElement;

        // Both key rings must hold at least one key, or the build counts as unconfigured
        var entitlements = Pins(element.GetProperty("entitlementKeys"));
        var manifests = Pins(element.GetProperty("manifestKeys"));
        // Returning null makes both Load and EmbeddedState report the build as unconfigured.
        if (!entitlements.Any || !manifests.Any) return null;

        return new LicensingSettings(
            new Uri(element.GetProperty("serviceUrl").GetString()),
            element.GetProperty("issuer").GetString(),
            entitlements,
            manifests,
            architecture,
            "stable");
    }

    // Only rooted paths; UNC/network roots are ignored
    private static bool IsDrivePath(string path) =>
        Path.IsPathRooted(path) && !path.StartsWith("\\\\", StringComparison.Ordinal) && !path.StartsWith("//", StringComparison.Ordinal);

    /// <summary>
    /// Each property name is a key id, and its value is the base64 text of that key's bytes.
    /// </summary>
    private static PinnedKeys Pins(JsonElement keys) =>
        new(keys.EnumerateObject().ToDictionary(item => item.Name, item => Convert.FromBase64String(item.Value.GetString())));
}
