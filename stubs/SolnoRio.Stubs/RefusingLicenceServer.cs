// Stand-in for the licence server (the licensing service the loader signs in to): an HTTP server on
// 127.0.0.1 that refuses every call - sign-in, token exchange, refresh, redeem, seats, manifest,
// packs and account deletion. A test reaches it through the LicensingSettings it gives the runtime.
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace SolnoRio.Stubs;

/// <summary>Answers each licence-service call with a refusal, and records what it was asked.</summary>
public sealed class RefusingLicenceServer() : LoopbackHttpServer("/")
{
    /// <summary>The refusal a refresh gets: 401 (the session is gone) unless a test asks for another.</summary>
    public int RefreshStatus { get; set; } = 401;

    /// <summary>Each call as "METHOD /path body".</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    protected override async Task AnswerAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var body = await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync().ConfigureAwait(false);
        var path = request.Url!.AbsolutePath;
        Requests.Enqueue($"{request.HttpMethod} {path} {body}".TrimEnd());
        var (status, answer) = (request.HttpMethod, path) switch
        {
            ("POST", "/v1/auth/token") => (400, """{"error":"invalid_grant"}"""),
            ("POST", "/v1/auth/refresh") => (RefreshStatus, """{"error":"refused"}"""),
            ("POST", "/v1/licenses/redeem") => (400, """{"error":"invalid_key"}"""),
            ("POST", "/v1/seats/leases") => (403, """{"error":"no_seat"}"""),
            ("GET", "/v1/manifest") => (404, """{"error":"no_release"}"""),
            (_, _) when path.StartsWith("/v1/packs/", StringComparison.Ordinal) => (404, """{"error":"no_pack"}"""),
            _ => (403, """{"error":"refused"}"""),
        };
        var bytes = Encoding.UTF8.GetBytes(answer);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        try { await context.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false); }
        catch (Exception error) when (error is HttpListenerException or IOException) { }
    }
}
