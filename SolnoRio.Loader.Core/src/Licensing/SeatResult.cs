namespace SolnoRio.Loader.Core.Licensing;

/// <summary>The service's answer to a seat lease.</summary>
public enum SeatResult
{
    Granted,

    /// <summary>Every seat of the plan is taken.</summary>
    Full,

    /// <summary>No answer could be had: signed out, not configured, or the service failed.</summary>
    Unavailable,
}
