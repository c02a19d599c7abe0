// The common part of the HTTP stand-ins (the licence server, the error-report server, the alert
// webhook): an HTTP server on 127.0.0.1, on a free port, answering each request as its party does.
using System.Net;
using System.Net.Sockets;

namespace SolnoRio.Stubs;

/// <summary>Serves one address on 127.0.0.1 until disposed; each request is answered by <see cref="AnswerAsync"/>.</summary>
public abstract class LoopbackHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _serving;

    protected LoopbackHttpServer(string path)
    {
        Url = new Uri($"http://127.0.0.1:{FreePort()}{path}");
        _listener.Prefixes.Add(Url.ToString());
        _listener.Start();
        _serving = ServeAsync();
    }

    /// <summary>The address to give the program.</summary>
    public Uri Url { get; }

    public void Dispose()
    {
        _listener.Close();
        try { _serving.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }

    /// <summary>Sets the response of one request; the response is closed after.</summary>
    protected abstract Task AnswerAsync(HttpListenerContext context);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            using (context.Response)
                await AnswerAsync(context).ConfigureAwait(false);
        }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
