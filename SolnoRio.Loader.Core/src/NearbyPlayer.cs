namespace SolnoRio.Loader.Core;

/// <summary>A player in sight, by server id.</summary>
public sealed record NearbyPlayer(int Id);
