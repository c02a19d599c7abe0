// Stand-in for the Discord webhook the alerts are posted to: an HTTP server on 127.0.0.1 that takes
// a message (POST, JSON) and answers 204, as the webhook does with one it posted.
using System.Collections.Concurrent;

namespace SolnoRio.Stubs;

/// <summary>Takes webhook messages and keeps each body it was sent.</summary>
public sealed class AlertWebhookReceiver() : JsonPostReceiver("/api/webhooks/1/standin/", 204)
{
    /// <summary>The messages received, as their JSON text.</summary>
    public ConcurrentQueue<string> Messages => Bodies;
}
