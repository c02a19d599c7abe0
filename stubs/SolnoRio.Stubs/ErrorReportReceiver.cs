// Stand-in for the error-report server: an HTTP server on 127.0.0.1 that takes a batch of report
// signatures and answers 200, as the reporter expects of a batch it accepted.
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace SolnoRio.Stubs;

/// <summary>Takes report batches (POST, JSON) and keeps each body it was sent.</summary>
public sealed class ErrorReportReceiver : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _serving;

    public ErrorReportReceiver()
    {
        Url = new Uri($"http://127.0.0.1:{RefusingLicenceServer.FreePort()}/reports/");
        _listener.Prefixes.Add(Url.ToString());
        _listener.Start();
        _serving = ServeAsync();
    }

    /// <summary>The report address to give the reporter.</summary>
    public Uri Url { get; }

    /// <summary>The batches received, as their JSON text.</summary>
    public ConcurrentQueue<string> Batches { get; } = new();

    public void Dispose()
    {
        _listener.Close();
        try { _serving.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            using (context.Response)
            {
                if (context.Request.HttpMethod != "POST" || context.Request.ContentType?.StartsWith("application/json", StringComparison.Ordinal) != true)
                {
                    context.Response.StatusCode = 400;
                    continue;
                }
                Batches.Enqueue(await new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEndAsync().ConfigureAwait(false));
                context.Response.StatusCode = 200;
            }
        }
    }
}
