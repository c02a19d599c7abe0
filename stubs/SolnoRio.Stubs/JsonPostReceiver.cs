// The common part of the stand-ins that take JSON posts (the error-report server and the alert
// webhook): each body is kept and answered with the status its party gives.
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace SolnoRio.Stubs;

/// <summary>Takes POSTs of JSON at one address and keeps each body it was sent; anything else gets 400.</summary>
public abstract class JsonPostReceiver(string path, int status) : LoopbackHttpServer(path)
{
    /// <summary>The bodies received, as their JSON text.</summary>
    protected ConcurrentQueue<string> Bodies { get; } = new();

    protected override async Task AnswerAsync(HttpListenerContext context)
    {
        if (context.Request.HttpMethod != "POST" || context.Request.ContentType?.StartsWith("application/json", StringComparison.Ordinal) != true)
        {
            context.Response.StatusCode = 400;
            return;
        }
        Bodies.Enqueue(await new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEndAsync().ConfigureAwait(false));
        context.Response.StatusCode = status;
    }
}
