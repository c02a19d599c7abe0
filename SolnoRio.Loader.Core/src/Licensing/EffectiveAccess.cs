namespace SolnoRio.Loader.Core.Licensing ;

/// <summary>
/// What the user actually gets: the plan the layer split makes real,
/// the capabilities that plan bundles, and whether the user is there
/// only because their entitlement could not be honoured.
/// </summary>
/// <remarks>
/// Separate from <see cref="Entitlement"/> on purpose: an entitlement
/// says what a user paid for and can be cached, verified, or stale, but
/// effective access says what they may run RIGHT NOW — a Pro token on a
/// Free build is entitled to Pro and effectively Free.
/// </remarks>
public sealed record EffectiveAccess (
    Plan                    Plan ,
    IReadOnlySet< string >  Capabilities ,
    bool                    Degraded ,
    int?                    Seats = null ) ;
