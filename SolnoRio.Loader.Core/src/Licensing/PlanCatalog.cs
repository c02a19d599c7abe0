/*
 * Holds a capability set and an optional seat count for each plan, read from a JSON object under
 * "plans" whose entries are keyed by lowercase plan name. Parse needs an entry for every Plan
 * value, so CapabilitiesOf never misses on a parsed catalog. Embedded is built once from the
 * assembly resource.
 */
using System.Text.Json;

namespace SolnoRio.Loader.Core.Licensing;

/// <summary>
///   Which capabilities each plan holds and how many seats it grants. Embedded in the loader so verification needs
///   no network.
/// </summary>
public sealed class PlanCatalog
{
    private readonly Dictionary<Plan, HashSet<string>> _capabilities;

    private PlanCatalog(Dictionary<Plan, HashSet<string>> capabilities, Dictionary<Plan, int?> seats)
    {
        _capabilities = capabilities;
        Seats = seats;
    }

    public static PlanCatalog Embedded { get; } = LoadEmbedded();

    public IReadOnlyDictionary<Plan, int?> Seats { get; }

    public IReadOnlySet<string> CapabilitiesOf(Plan plan) => _capabilities[plan];

    /// <summary>
    /// Lowercase enum name, the same form TryParse accepts and the JSON keys use, so Plan.Plus
    /// gives plus.
    /// </summary>
    public static string PlanName(Plan plan) => plan.ToString().ToLowerInvariant();

    public static bool TryParse(string? value, out Plan plan)
    {
        // Only these exact lowercase strings match; on failure plan is still set to Free, so the
        // return value must be checked.
        switch (value)
        {
            case "free": plan = Plan.Free; return true;
            case "plus": plan = Plan.Plus; return true;
            case "pro": plan = Plan.Pro; return true;
            default: plan = Plan.Free; return false;
        }
    }

    public static PlanCatalog Parse(Stream json)
    {
        using var document = JsonDocument.Parse(json);
        var plans = document.RootElement.GetProperty("plans");
        var capabilities = new Dictionary<Plan, HashSet<string>>();
        var seats = new Dictionary<Plan, int?>();
        foreach (Plan plan in Enum.GetValues<Plan>())
        {
            var entry = plans.GetProperty(PlanName(plan));
            capabilities[plan] = entry.GetProperty("capabilities").EnumerateArray().Select(item => item.GetString()!).ToHashSet(StringComparer.Ordinal);
            var seat = entry.GetProperty("seats");
            // A JSON null means no seat limit; a value that is not an integer throws.
            seats[plan] = seat.ValueKind == JsonValueKind.Null ? null : seat.GetInt32();
        }

        return new PlanCatalog(capabilities, seats);
    }

    private static PlanCatalog LoadEmbedded()
    {
        // A missing resource throws during the static initialisation of Embedded, so callers see a
        // TypeInitializationException.
        using var stream = typeof(PlanCatalog).Assembly.GetManifestResourceStream("plans.json")
                           ?? throw new InvalidOperationException("The plan catalog is not embedded.");
        return Parse(stream);
    }
}
