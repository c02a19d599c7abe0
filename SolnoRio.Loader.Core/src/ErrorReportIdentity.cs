using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolnoRio.Loader.Core;

/// <summary>Error-report identity: a 16-byte per-install id sent to the endpoint, and a 32-byte local
/// salt that hashes values such as character names into stable non-reversible tokens.</summary>
public sealed class ErrorReportIdentity
{
    /// <summary>
    /// Random per install, until a valid saved file replaces it.
    /// </summary>
    public string Install { get; set; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    public string Salt { get; set; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    /// <summary>null = never asked, false/true = the explicit answer.</summary>
    public bool? Consent { get; set; }

    /// <summary>The operating system the loader runs on, sent with every report.</summary>
    public static string Platform { get; } =
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsLinux() ? "linux" : "other";

    /// <summary>
    /// An HMAC keyed by the salt over the invariant-lowercased value, so case variants share one
    /// token. Only the first 10 hex characters are kept.
    /// </summary>
    public string Hash(string value) => Convert.ToHexStringLower(HMACSHA256
        .HashData(Convert.FromHexString(Salt), Encoding.UTF8.GetBytes(value.ToLower(System.Globalization.CultureInfo.InvariantCulture)))).Substring(0, 10);

    public static ErrorReportIdentity Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var value = JsonSerializer.Deserialize<ErrorReportIdentity>(File.ReadAllText(path));
                // Any wrong length or non-hex value discards the file. The result is a new install
                // id, a new salt and consent that has not been asked.
                if (value is not null && value.Install is not null && value.Salt is not null
                    && value.Install.Length == 32 && value.Salt.Length == 64
                    && Convert.FromHexString(value.Salt).Length == 32
                    && Convert.FromHexString(value.Install).Length == 16) return value;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or FormatException) { }
        return new ErrorReportIdentity();
    }

    public void Save(string path)
    {
        // A failed save is only logged. The identity still lives on in memory.
        try { File.WriteAllText(path, JsonSerializer.Serialize(this)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { LoaderLog.Error("reports.identity", e); }
    }
}
