using System.Text.Json;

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
    string BuildSha256)
{
    /// <summary>
    /// Reads an <c>agentState</c> frame in the conventions of <see cref="CharacterSnapshot.Parse"/>;
    /// a breach throws <see cref="InvalidDataException"/>.
    /// </summary>
    public static AgentSnapshot Parse(JsonElement frame)
    {
        try
        {
            if (!FrameParsing.Is(frame, "type", "agentState"u8))
                throw new InvalidDataException($"Expected an agent state frame, got: {frame}");
            var hp = FrameParsing.Observed(frame.GetProperty("hp"), CharacterSnapshot.ParseVital);
            var mp = FrameParsing.Observed(frame.GetProperty("mp"), CharacterSnapshot.ParseVital);
            return new AgentSnapshot(
                FrameParsing.Epochs(frame),
                FrameParsing.Observed(frame.GetProperty("identity"), value => new Identity(
                    CharacterSnapshot.Range(value, "id", 1, int.MaxValue), CharacterSnapshot.Range(value, "level", 1, 255))
                    { Name = FrameParsing.Text(value, "name") }),
                FrameParsing.Observed(frame.GetProperty("map"), value => new MapPlace(CharacterSnapshot.Range(value, "id", 1, 100_000))
                    { Channel = CharacterSnapshot.Optional(value, "channel", 1, 7) }),
                FrameParsing.Observed(frame.GetProperty("position"), value => new Position(
                    CharacterSnapshot.Range(value, "x", 0, 32767), CharacterSnapshot.Range(value, "y", 0, 32767))),
                new VitalField(hp.Validity, hp.Value),
                new VitalField(mp.Validity, mp.Value),
                FrameParsing.Text(frame, "buildSha256") ?? throw new InvalidDataException("The frame names no build."));
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException($"The agent state is outside the contract: {ex.Message}", ex);
        }
    }
}
