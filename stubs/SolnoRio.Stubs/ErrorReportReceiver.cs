// Stand-in for the error-report server: an HTTP server on 127.0.0.1 that takes a batch of report
// signatures and answers 200, as the reporter expects of a batch it accepted.
using System.Collections.Concurrent;

namespace SolnoRio.Stubs;

/// <summary>Takes report batches (POST, JSON) and keeps each body it was sent.</summary>
public sealed class ErrorReportReceiver() : JsonPostReceiver("/reports/", 200)
{
    /// <summary>The batches received, as their JSON text.</summary>
    public ConcurrentQueue<string> Batches => Bodies;
}
