namespace SolnoRio.Loader.Core;

/// <summary>
/// One request of a multi-step preset recipe.
/// </summary>
public sealed record PlanStep(string Action, string Text, int Bag, int Slot, int VNum, int WaitMs, bool StartsServerWait = false, bool AfterServerWait = false, int? EmptyWornSlot = null)
{
    /// <summary>
    /// Action must match one of these names exactly, or this throws. Bag is read only for "use",
    /// and Slot is not read for "spTransform".
    /// </summary>
    public AgentActRequest ToRequest(ActionContext context) => Action switch
    {
        "remove" => AgentActRequest.Remove(context, Slot, VNum),
        "wear" => AgentActRequest.Wear(context, Slot, VNum, EmptyWornSlot),
        "use" => AgentActRequest.Use(context, Bag, Slot, VNum, EmptyWornSlot),
        "spTransform" => AgentActRequest.SpTransform(context, VNum),
        _ => throw new InvalidOperationException($"Unknown step {Action}"),
    };
}

/// <summary>
/// A queued preset action: impossible presets ride along as a one-line problem with no steps.
/// </summary>
public sealed record ActionPlan(IReadOnlyList<PlanStep> Steps, string? Problem = null);
