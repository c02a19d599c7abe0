// Stand-in for the Discord webhook the alerts are posted to: an HTTP server on 127.0.0.1 that takes
// a message (POST, JSON) and answers 204, as the webhook does with one it posted.
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace SolnoRio.Stubs;

/// <summary>Takes webhook messages and keeps each body it was sent.</summary>
public sealed class AlertWebhookReceiver : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _serving;

    public AlertWebhookReceiver()
    {
        Url = new Uri($"http://127.0.0.1:{RefusingLicenceServer.FreePort()}/api/webhooks/1/standin/");
        _listener.Prefixes.Add(Url.ToString());
        _listener.Start();
        _serving = ServeAsync();
    }

    /// <summary>The webhook address to give the settings.</summary>
    public Uri Url { get; }

    /// <summary>The messages received, as their JSON text.</summary>
    public ConcurrentQueue<string> Messages { get; } = new();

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
                Messages.Enqueue(await new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEndAsync().ConfigureAwait(false));
                context.Response.StatusCode = 204;
            }
        }
    }
}
