// The common part of the stand-ins that take JSON posts on 127.0.0.1 (the error-report server and
// the alert webhook): an HTTP server that keeps each body and answers with the status its party gives.
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace SolnoRio.Stubs;

/// <summary>Takes POSTs of JSON at one address and keeps each body it was sent; anything else gets 400.</summary>
public abstract class JsonPostReceiver : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _serving;
    private readonly int _status;

    protected JsonPostReceiver(string path, int status)
    {
        _status = status;
        Url = new Uri($"http://127.0.0.1:{RefusingLicenceServer.FreePort()}{path}");
        _listener.Prefixes.Add(Url.ToString());
        _listener.Start();
        _serving = ServeAsync();
    }

    /// <summary>The address to post to.</summary>
    public Uri Url { get; }

    /// <summary>The bodies received, as their JSON text.</summary>
    protected ConcurrentQueue<string> Bodies { get; } = new();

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
                Bodies.Enqueue(await new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEndAsync().ConfigureAwait(false));
                context.Response.StatusCode = _status;
            }
        }
    }
}
