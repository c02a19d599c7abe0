namespace SolnoRio.Loader.Core.Licensing;

/// <summary>Which capability guards each gated area. Everything absent here has no gate and stays open.</summary>
public sealed class PlanGate(Func<EffectiveAccess> access, PlanCatalog? catalog = null, Func<int?>? seatLimit = null)
{
    /// <summary>
    /// Section ids match case-sensitively. Several sections share one capability, so holding
    /// "activities" opens all of them.
    /// </summary>
    private static readonly Dictionary<string, string> SectionCapability = new(StringComparer.Ordinal)
    {
        ["quest"] = "quests",
        ["events"] = "activities",
        ["minigame"] = "activities",
        ["fishing"] = "scripts",
        ["pettraining"] = "activities",
        ["upgrade"] = "activities",
        ["lod"] = "activities",
        ["autopilot"] = "activities",
        ["grouppts"] = "group.coop",
        ["miniland"] = "group.coop",
        ["raids"] = "raid",
        ["multibox"] = "multi.client",
        ["arena"] = "activities",
        ["cheats"] = "cheats"
    };

    private readonly PlanCatalog _catalog = catalog ?? PlanCatalog.Embedded;

    public int? SeatLimit => seatLimit?.Invoke();

    /// <summary>
    /// The access delegate runs on every call, so a plan change shows up without rebuilding the
    /// gate.
    /// </summary>
    public bool Allows(string capability) => access().Capabilities.Contains(capability);

    public static string? CapabilityOf(string sectionId) => SectionCapability.GetValueOrDefault(sectionId);

    public string? LockedReason(string sectionId)
    {
        var capability = CapabilityOf(sectionId);
        if (capability is null || access().Capabilities.Contains(capability))
            return null;

        // Names the first plan in enum declaration order that holds the capability. If no plan
        // holds it, First throws InvalidOperationException.
        var plan = Enum.GetValues<Plan>().First(plan => _catalog.CapabilitiesOf(plan).Contains(capability));
        return $"Needs the {PlanCatalog.PlanName(plan)} plan.";
    }

    /// <summary>
    ///   The reason a mode is unavailable on the current account, for a Mode that was not built from its section.
    /// </summary>
    public string? LockedReasonForMode(string mode)
    {
        // Matches on the exact title among Mode sections. With no matching section, the mode is
        // never locked.
        var section = FeatureCatalog.Sections.FirstOrDefault(item => item.Category == FeatureCategory.BotMode && item.Title == mode);
        return section is null ? null : LockedReason(section.Id);
    }
}
