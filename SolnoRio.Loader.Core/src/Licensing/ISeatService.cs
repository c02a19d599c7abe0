namespace SolnoRio.Loader.Core.Licensing;

/// <summary>Where seat leases are taken and given back: the licence service.</summary>
public interface ISeatService
{
    Task<SeatOutcome> AcquireSeatAsync(string clientKey, CancellationToken cancellationToken);

    Task ReleaseSeatAsync(string clientKey, CancellationToken cancellationToken);
}
