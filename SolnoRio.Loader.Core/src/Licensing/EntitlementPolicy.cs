namespace SolnoRio.Loader.Core.Licensing ;

/// <summary>
/// What a cached entitlement, or its absence, means for what the user
/// gets — the ladder from a signed token to the capabilities the
/// running build is allowed to switch on.
/// </summary>
/// <remarks>
/// Everything here is pure. No clock, no disk, no build constants: the
/// decision point supplies those, which is what makes the ladder
/// testable across the boundaries it actually has.
/// </remarks>
public static class EntitlementPolicy
{
    /// <summary>
    /// How long a paying account keeps its layers with no way to be
    /// asked.
    /// </summary>
    /// <remarks>
    /// Seventy-two hours: long enough to outlast a weekend without the
    /// vendor.
    /// </remarks>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromHours ( 72 ) ;

    /// <summary>
    /// The instant a token stops being usable: the later of its own
    /// expiry and the end of the offline grace cut from when it was
    /// ISSUED, not from when the cache was written.
    /// </summary>
    /// <remarks>
    /// Issue time, for the same reason the verifier's grace is computed
    /// there: the grace is a property of the token.
    /// </remarks>
    public static DateTimeOffset UsableUntil ( DateTimeOffset issuedAt , DateTimeOffset expiresAt )
    {
        // For example, a token issued at 10:00 on day 1 with exp at 10:00 on day 2 has a grace end
        // of 10:00 on day 4, and that later instant wins.
        var graceEnd = issuedAt + OfflineGrace ;
        return expiresAt > graceEnd ? expiresAt : graceEnd ;
    }

    /// <summary>
    /// What the user gets, given a cached entitlement.
    /// </summary>
    /// <param name="entitlement">
    /// What the cache held, already verified, or <c>null</c> when there
    /// is no cache: a first run, a deleted profile, a file that failed
    /// verification for ANY reason. Every one of those is the same
    /// answer.
    /// </param>
    /// <param name="now">Now, as the caller sees it.</param>
    /// <param name="catalog">The plan catalogue the Free rung is read from.</param>
    /// <remarks>
    /// <para>
    /// An entitlement counts from two minutes before its issue time up
    /// to <see cref="UsableUntil"/>; within that window the user gets
    /// exactly its plan, capabilities and seats.
    /// </para>
    /// <para>
    /// With nothing cached the user is Free and NOT degraded: there was
    /// never a paid cache to have stranded. Degraded means a PAID
    /// entitlement fell to Free because it is outside its usable
    /// window, a fact the UI owes a sentence rather than silence.
    /// </para>
    /// </remarks>
    public static EffectiveAccess Evaluate ( Entitlement? entitlement , DateTimeOffset now , PlanCatalog? catalog = null )
    {
        var plans = catalog ?? PlanCatalog.Embedded ;

        // A missing or failed cache gets Free and is not degraded, whatever the reason.
        if ( entitlement is null )
            return Free ( degraded: false , plans ) ;

        // The window is inclusive at both ends. The lower bound takes the same two minutes as the
        // verifier's skew, and the upper bound adds no skew.
        if ( now >= entitlement.IssuedAt - TimeSpan.FromMinutes ( 2 ) &&
             now <= UsableUntil ( entitlement.IssuedAt , entitlement.ExpiresAt ) )
        {
            return new EffectiveAccess (
                Plan:         entitlement.Plan ,
                Capabilities: entitlement.Capabilities ,
                Degraded:     false ,
                Seats:        entitlement.Seats ) ;
        }

        // Degraded marks a STALE or downgraded entitlement falling to
        // Free, not a user who chose Free from the start.
        return Free ( degraded: entitlement.Plan != Plan.Free , plans ) ;
    }

    /// <summary>
    /// The access a user gets with nothing to stand on. Seats are the
    /// catalogue's Free allowance, which is what keeps "unlimited on a
    /// limited plan" an unreachable state even at this rung.
    /// </summary>
    private static EffectiveAccess Free ( bool degraded , PlanCatalog plans )
    {
        // Seats come from the catalogue's Free entry rather than null, so this rung cannot hand
        // out unlimited seats unless the catalogue says so.
        return new EffectiveAccess (
            Plan:         Plan.Free ,
            Capabilities: plans.CapabilitiesOf ( Plan.Free ) ,
            Degraded:     degraded ,
            Seats:        plans.Seats[ Plan.Free ] ) ;
    }
}
