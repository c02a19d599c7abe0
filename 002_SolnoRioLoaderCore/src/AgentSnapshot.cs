namespace SolnoRio.Loader.Core;

/// <summary>
/// The agent state frame: its epochs, the character's identity, map, cell and vitals as observed
/// facts, and the hash of the game build the agent runs in.
/// </summary>
public sealed record AgentSnapshot(
    Epochs Epochs,
    ObservedField<Identity> Identity,
    ObservedField<MapPlace> Map,
    ObservedField<Position> Position,
    VitalField Hp,
    VitalField Mp,
    string BuildSha256);
