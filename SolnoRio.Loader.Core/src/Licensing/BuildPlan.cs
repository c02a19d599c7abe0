using System.Reflection;

namespace SolnoRio.Loader.Core.Licensing ;

/// <summary>
/// What this binary is.
/// </summary>
/// <remarks>
/// <para>
/// Read once from the assembly metadata the build sets and the
/// guard verifies. Deterministic and undebuggable is the point: a
/// subscription that says "Pro" must be checkable from the file on
/// disk, and anybody who can argue with the running binary can argue
/// with the check. The build — not a user — decides.
/// </para>
/// <para>
/// A binary built without the metadata is treated as <c>Pro</c> and
/// described as such. Reading it as <c>Free</c> would turn the whole
/// product off when somebody forgets a property.
/// </para>
/// </remarks>
public static class BuildPlan
{
    /// <summary>
    /// The build's plan. Embedded at build time by the
    /// <c>SolnoRio.Plan</c> assembly metadata.
    /// </summary>
    public static Plan Current { get ; } = Read() ;

    /// <summary>
    /// Layers this build actually contains, in discovery order.
    /// </summary>
    public static IReadOnlyList<string> Modules { get ; } = ProbeModules() ;

    /// <summary>
    /// Caps an entitlement at what this build actually contains.
    /// </summary>
    /// <remarks>
    /// This is what makes the cheaper binary cheaper rather than
    /// broken: a paying account simply meets a build that left the
    /// feature out of the box, where there was never anything to
    /// unlock and therefore nothing to keep current.
    /// </remarks>
    public static EffectiveAccess Limit (
        EffectiveAccess access ,
        Plan           build   ,
        PlanCatalog?   catalog = null )
    {
        // Without a catalog, the embedded plan catalogue is used, as in the verifier and the
        // policy.
        var plans    = catalog ?? PlanCatalog.Embedded ;
        // This relies on Plan values being ordered so a larger number means a larger plan.
        // Reordering the enum changes every cap.
        var wanted   = (int)access.Plan ;
        var included = (int)build ;

        // The build holds the whole entitlement, so access passes through unchanged, including its
        // own seats and capabilities.
        if ( wanted <= included )
            return access ;

        // The plan drops to the build's plan, and capabilities come from the catalogue for that
        // plan. Degraded is carried over, so a stale entitlement stays flagged after capping.
        return new EffectiveAccess (
            Plan: build ,
            Capabilities: plans.CapabilitiesOf ( build ) ,
            Degraded: access.Degraded ,
            Seats: CapSeats ( access.Seats , plans.Seats[ build ] ) ) ;
    }

    /// <summary>
    /// Self-description for the verifier's output.
    /// </summary>
    public static string Describe () =>
        System.Text.Json.JsonSerializer.Serialize (
            new
            {
                plan     = PlanCatalog.PlanName ( Current ) ,
                modules  = Modules ,
                fallback = LicensingConfig.EmbeddedState () ,
            }
        ) ;

    /// <summary>
    /// Discovers layers by RESOLVING their type names in this assembly
    /// rather than by loading other assemblies.
    /// </summary>
    private static IReadOnlyList<string> ProbeModules ()
    {
        // Types are looked up in this library's assembly, while Read takes the plan from the entry
        // assembly's metadata.
        var generic = typeof(BuildPlan).Assembly ;

        // "core" is always reported. "plus" and "pro" are probed independently, so a build may
        // list "pro" without "plus".
        var found = new List<string> { "core" } ;

        // The single-argument Assembly.GetType returns null for an absent type rather than
        // throwing, so a missing layer just goes unlisted.
        if ( generic.GetType ( "SolnoRio.Loader.Core.QuestRunner" ) is not null )
            found.Add ( "plus" ) ;

        if ( generic.GetType ( "SolnoRio.Loader.Core.PartyRunner" ) is not null )
            found.Add ( "pro" ) ;

        return found ;
    }

    /// <summary>
    /// Null means unlimited on either side, so the other side wins. If both are null, the result
    /// stays unlimited. For example, entitled 5 against a build allowing 3 gives 3.
    /// </summary>
    private static int? CapSeats ( int? entitled , int? build )
    {
        if ( entitled is null ) return build ;
        if ( build is    null ) return entitled ;
        return Math.Min ( entitled.Value , build.Value ) ;
    }

    private static Plan Read ()
    {
        // With no entry assembly or no matching attribute, the value is null.
        var value = Assembly.GetEntryAssembly ()
            ?.GetCustomAttributes< AssemblyMetadataAttribute >()
            .FirstOrDefault ( item => item.Key == "SolnoRio.Plan" )
            ?.Value ;

        // Any value PlanCatalog.TryParse rejects yields Pro, as the class remarks describe for
        // missing metadata.
        return PlanCatalog.TryParse ( value , out var parsed )
            ? parsed
            : Plan.Pro ;
    }
}
