using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SolnoRio.Loader.Core;

/// <summary>One redacted signature and its repetition count since the last successful send.</summary>
public sealed record ErrorSignature(string Sig, string Key, string Type, IReadOnlyList<string> Frames, string Text, int Count);

/// <summary>Bounded reporter: collects hashed signatures of a log key, exception type and code frames,
/// keeps them durable while pending and posts them in batches while reporting is enabled.</summary>
public sealed partial class ErrorReporter : IDisposable
{
    /// <summary>
    /// Sent as the schema field of every batch.
    /// </summary>
    public const string Schema = "solnorio.report/v1";

    /// <summary>Loaded and observed but not yet uploaded signatures; bounds memory during outages, and
    /// one batch is at most MaxPerReport signatures.</summary>
    public const int MaxPending = 100;
    public const int MaxPerReport = 20;

    /// <summary>Code frames sent per exception.</summary>
    public const int MaxFrames = 12;

    /// <summary>Sanitized free text kept for a signature.</summary>
    public const int MaxText = 300;

    /// <summary>
    /// Timer period. The first send happens one minute after construction.
    /// </summary>
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(10);

    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly ErrorReportIdentity _identity;
    private readonly string _version;
    private readonly string _plan;
    private readonly string _architecture;
    private readonly Func<bool> _enabled;
    private readonly Func<IEnumerable<string>?> _names;
    private readonly string? _pendingFile;
    private readonly Timer? _timer;
    private readonly object _gate = new();
    private readonly object _fileGate = new();
    /// <summary>
    /// Keyed by the 16-hex-character signature, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, ErrorSignature> _pending = new(StringComparer.Ordinal);
    private Task _saving = Task.CompletedTask;
    /// <summary>
    /// Set to 1 while a send is in flight, so timer sends and manual sends cannot overlap.
    /// </summary>
    private int _sending;

    public ErrorReporter(HttpClient http, Uri endpoint, ErrorReportIdentity identity, string version,
        string plan, string architecture, Func<bool> enabled, Func<IEnumerable<string>?> names,
        string? pendingFile, bool startTimer = true)
    {
        _http = http;
        _endpoint = endpoint;
        _identity = identity;
        _version = version;
        _plan = plan;
        _architecture = architecture;
        _enabled = enabled;
        _names = names;
        _pendingFile = pendingFile;
        // Recovered signatures are in place before the timer can send.
        LoadPending();
        if (startTimer) _timer = new Timer(_ => _ = SendAsync(CancellationToken.None), null, TimeSpan.FromMinutes(1), Every);
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate it while observations continue.
    /// </summary>
    public IReadOnlyList<ErrorSignature> Pending { get { lock (_gate) return [.. _pending.Values]; } }

    /// <summary>Records one signature for a log key and an optional exception; never throws.</summary>
    public void Observe(string message, Exception? error)
    {
        try
        {
            if (!_enabled()) return;
            // Only a short token-like message becomes the key. Anything else could carry personal
            // data, so it collapses to "other".
            var key = KeyPattern().IsMatch(message) ? message : "other";
            var type = error is null ? "" : TypeName(error);
            var frames = error is null ? Array.Empty<string>() : Frames(error);
            // The first 16 hex characters of SHA-256 over key, type and frames, joined by
            // newlines. The message text is left out, so the same fault with different wording
            // counts as one signature. A key with no exception hashes "key\n\n".
            var sig = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8
                .GetBytes(key + "\n" + type + "\n" + string.Join('\n', frames)))).Substring(0, 16);
            var text = error is null ? "" : Clean(error.Message);
            var created = false;
            lock (_gate)
            {
                // Checked again under the lock, so nothing is added once reporting is switched off
                // and cleared.
                if (!_enabled()) return;
                // Repeats still count, up to the cap. Once MaxPending is reached, only new
                // signatures are dropped.
                if (_pending.TryGetValue(sig, out var pending))
                    _pending[sig] = pending with { Count = Math.Min(pending.Count + 1, 100000) };
                else if (_pending.Count < MaxPending)
                {
                    _pending[sig] = new ErrorSignature(sig, key, type, frames, text, 1);
                    created = true;
                }
            }
            // Only new signatures trigger a save. Count increases alone are written with the next
            // save.
            if (created) _saving = Task.Run(SavePending);
        }
        catch (Exception e) when (e is not OutOfMemoryException) { }
    }

    /// <summary>Posts up to MaxPerReport signatures once, forgets them on an accepted or refused
    /// outcome, keeps them for retry otherwise, and never throws.</summary>
    public async Task<bool> SendAsync(CancellationToken cancellationToken)
    {
        // A second caller returns false instead of posting the same batch twice.
        if (Interlocked.Exchange(ref _sending, 1) == 1) return false;
        try
        {
            if (!_enabled()) return false;
            lock (_gate)
                if (_pending.Count == 0) return false;
            var version = _version;
            var plan = _plan;
            var architecture = _architecture;
            ErrorSignature[] batch;
            lock (_gate)
            {
                if (!_enabled() || _pending.Count == 0) return false;
                // A snapshot of the records. Forget compares the live counts against these.
                batch = _pending.Values.Take(MaxPerReport).ToArray();
            }
            var request = new
            {
                schema = Schema,
                install = _identity.Install,
                version,
                plan,
                architecture,
                platform = ErrorReportIdentity.Platform,
                on_war3 = false,
                signatures = batch.Select(item => new
                {
                    sig = item.Sig,
                    key = item.Key,
                    type = item.Type,
                    frames = item.Frames,
                    text = item.Text,
                    count = item.Count
                }).ToArray()
            };
            var body = JsonSerializer.SerializeToUtf8Bytes(request);
            using var content = new ByteArrayContent(body);
            content.Headers.ContentType = new(Supabase.Contract.JsonType);
            using var response = await _http.PostAsync(_endpoint, content, cancellationToken).ConfigureAwait(false);
            var code = (int)response.StatusCode;
            LoaderLog.Info($"reports.send {code}");
            // 200 and 409 subtract only the sent counts, keeping repeats observed during the send.
            // 201, 202, 403 and 503 drop the whole batch. Other codes and exceptions keep it for
            // retry.
            if (code is 200 or 409) Forget(batch, false);
            else if (code is 201 or 202 or 403 or 503) Forget(batch, true);
            return code is 200 or 201 or 202 or 403 or 409 or 503;
        }
        catch (Exception e) when (e is not OutOfMemoryException) { return false; }
        finally { Interlocked.Exchange(ref _sending, 0); }
    }

    private void Forget(ErrorSignature[] batch, bool all)
    {
        lock (_gate)
            foreach (var item in batch)
                if (!all && _pending.TryGetValue(item.Sig, out var current) && current.Count > item.Count)
                    _pending[item.Sig] = current with { Count = current.Count - item.Count };
                else _pending.Remove(item.Sig);
        // Saved after the lock is released.
        SavePending();
    }

    public void Clear()
    {
        lock (_gate) _pending.Clear();
        SavePending();
    }

    public void Dispose()
    {
        _timer?.Dispose();
        // Waits at most two seconds for the last background save. The HttpClient is left to its
        // owner.
        _saving.Wait(TimeSpan.FromSeconds(2));
    }

    /// <summary>Replaces concrete local data with fixed tokens. Character names and long numbers become
    /// deterministic hashes, IPv6 addresses are removed; the message is bounded and control characters
    /// dropped. Without a name list nothing is kept.</summary>
    public string Clean(string message)
    {
        // Cut before redaction to bound the work. The result is cut again to MaxText.
        var text = message.Length > 1200 ? message[..1200] : message;
        var names = _names();
        // Without a name list no text is sent, because names could not be masked.
        if (names is null) return "";
        // Names under 3 characters are skipped. Longest names go first, so a name containing a
        // shorter one is replaced whole.
        foreach (var name in names.Select(name => name?.Trim() ?? "").Where(name => name.Length >= 3)
            .OrderByDescending(name => name.Length))
        {
            var token = "char-" + _identity.Hash(name);
            // The JSON-escaped form is replaced too, for names quoted inside serialized payloads.
            var jsonInner = JsonSerializer.Serialize(name)[1..^1];
            text = text.Replace(name, token, StringComparison.OrdinalIgnoreCase).Replace(jsonInner, token, StringComparison.OrdinalIgnoreCase);
        }
        text = SupportReport.Clean(text, []);
        text = Ipv6().Replace(text, "[removed]");
        // Runs after the names are replaced. Equal numbers get equal tokens, so repeats stay
        // comparable.
        text = LongNumber().Replace(text, match => "n-" + _identity.Hash(match.Value));
        // Control characters go last, so no line break survives into the text.
        text = new string(text.Where(ch => !char.IsControl(ch)).ToArray());
        return text.Length > MaxText ? text[..MaxText] : text;
    }

    private static string TypeName(Exception error)
    {
        var name = error.GetType().ToString();
        return name.Length > 160 ? name[..160] : name;
    }

    /// <summary>Up to MaxFrames frames, declaring type and method only.</summary>
    private static string[] Frames(Exception error)
    {
        try
        {
            // No file information is requested, so only type and method names are sent, never
            // paths or line numbers.
            return new StackTrace(error, false).GetFrames()
                .Select(frame => frame.GetMethod()).Where(method => method is not null)
                .Select(method => $"{method!.DeclaringType}.{method.Name}")
                .Select(name => name.Length > 200 ? name[..200] : name)
                .Take(MaxFrames).ToArray();
        }
        catch (Exception e) when (e is not OutOfMemoryException) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Writes the pending set where LoadPending reads it, through a temporary file so a reader never
    /// sees half of it. Nothing is written without a file, and a failed write is left for the next save.
    /// </summary>
    private void SavePending()
    {
        if (_pendingFile is null) return;
        lock (_fileGate)
        {
            // Copied under the file's lock, so an older copy is never written over a newer one.
            ErrorSignature[] pending;
            lock (_gate) pending = [.. _pending.Values];
            try
            {
                var temporary = _pendingFile + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(pending));
                File.Move(temporary, _pendingFile, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private void LoadPending()
    {
        try
        {
            if (_pendingFile is not null && File.Exists(_pendingFile))
            {
                // A missing, unreadable or malformed file leaves the pending set empty.
                var recovered = JsonSerializer.Deserialize<ErrorSignature[]>(File.ReadAllText(_pendingFile));
                if (recovered is not null)
                    foreach (var item in recovered.Take(MaxPending))
                        if (item is not null && item.Sig is not null && item.Key is not null
                            && item.Type is not null && item.Frames is not null && item.Text is not null
                            && item.Count > 0) _pending[item.Sig] = item;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
    }

    /// <summary>
    /// Up to 80 characters. The first is a letter or digit, and the rest are letters, digits, dot,
    /// underscore or hyphen.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,79}$")]
    private static partial Regex KeyPattern();

    [GeneratedRegex(@"\b(?:[0-9A-Fa-f]{1,4}:){2,7}[0-9A-Fa-f]{0,4}\b|\b[0-9A-Fa-f]{1,4}::[0-9A-Fa-f:]*")]
    private static partial Regex Ipv6();

    [GeneratedRegex(@"\b\d{5,}\b")]
    private static partial Regex LongNumber();
}
