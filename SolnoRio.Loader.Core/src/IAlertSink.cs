namespace SolnoRio.Loader.Core;

/// <summary>Where the dashboard's alerts go: a failed channel move, the memory running out.</summary>
public interface IAlertSink
{
    /// <summary>Sends the alert in the background; a failure is logged, never thrown.</summary>
    void Send(string message);
}
