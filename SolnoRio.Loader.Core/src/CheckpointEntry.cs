using System.Text.Json.Serialization;

namespace SolnoRio.Loader.Core;

/// <summary>
/// One character's runtime checkpoint: when it was taken, the map it was travelling to (0 for
/// none), its running errand, and the errands that failed lately by their key, at the wall-clock
/// time they failed.
/// </summary>
public sealed record CheckpointEntry(DateTimeOffset SavedAt, int Trip, CheckpointErrand? Errand,
    IReadOnlyDictionary<string, DateTimeOffset>? ErrandFailed)
{
    /// <summary>Nothing to carry over: no trip, no errand, no failure waiting.</summary>
    [JsonIgnore]
    public bool IsEmpty => Trip == 0 && Errand is null && ErrandFailed is not { Count: > 0 };

    /// <summary>Whether the other entry says the same, whenever it was taken.</summary>
    public bool SameAs(CheckpointEntry other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return Trip == other.Trip && Errand == other.Errand
            && (ErrandFailed?.Count ?? 0) == (other.ErrandFailed?.Count ?? 0)
            && (ErrandFailed ?? new Dictionary<string, DateTimeOffset>()).All(failed =>
                other.ErrandFailed!.TryGetValue(failed.Key, out var at) && at == failed.Value);
    }
}
