/*
 * Turns one JSON scene frame into a SceneSnapshot: the monsters, NPCs, players, drops and portals
 * around the character, wrapped as an observed field by FrameParsing.Observed. Ids and cells are
 * range-checked through CharacterSnapshot.Range. JSON errors are rethrown as InvalidDataException.
 */
using System.Text.Json;

namespace SolnoRio.Loader.Core;

/// <summary>The agent's scene frame: what stands around the character, as one observed fact.</summary>
public sealed record SceneSnapshot(ObservedField<SceneContent> Scene)
{
    /// <summary>
    /// Reads a <c>scene</c> frame in the conventions of <see cref="CharacterSnapshot.Parse"/>; a
    /// breach throws <see cref="InvalidDataException"/>.
    /// </summary>
    public static SceneSnapshot Parse(JsonElement frame)
    {
        try
        {
            // This InvalidDataException is outside the catch filter and passes through unchanged.
            if (!FrameParsing.Is(frame, "type", "scene"u8))
                throw new InvalidDataException($"Expected a scene frame, got: {frame}");
            // Runs before the scene is read, so a frame it rejects stops the parse before any
            // entry is built.
            FrameParsing.Epochs(frame);
            // "sitting" stays null when absent, meaning unknown, and a portal without "toMap" gets
            // 0. Every list is required, even when empty.
            return new SceneSnapshot(FrameParsing.Observed(frame.GetProperty("scene"), value => new SceneContent(
                [.. value.GetProperty("monsters").EnumerateArray().Select(monster => new NearbyMonster(
                    Id(monster, "id"), Id(monster, "vnum"), Cell(monster, "x"), Cell(monster, "y"),
                    CharacterSnapshot.Range(monster, "hpPercent", 0, 100)))],
                [.. value.GetProperty("npcs").EnumerateArray().Select(npc => new NearbyNpc(
                    Id(npc, "id"), Id(npc, "vnum"), Cell(npc, "x"), Cell(npc, "y")))],
                [.. value.GetProperty("players").EnumerateArray().Select(player => new NearbyPlayer(Id(player, "id")))],
                [.. value.GetProperty("items").EnumerateArray().Select(item => new NearbyItem(
                    Id(item, "dropId"), Id(item, "vnum"), Cell(item, "x"), Cell(item, "y"),
                    item.GetProperty("ownerId").GetInt32(), item.GetProperty("quest").GetBoolean()))],
                value.TryGetProperty("sitting", out var sitting) ? sitting.GetBoolean() : null,
                [.. value.GetProperty("portals").EnumerateArray().Select(portal => new NearbyPortal(
                    Cell(portal, "x"), Cell(portal, "y"), CharacterSnapshot.Optional(portal, "toMap", 1, 100_000) ?? 0))])));
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // Unlike ReceiveSnapshot.Parse, this filter leaves out ArgumentException, so one
            // raised while reading passes through unwrapped.
            throw new InvalidDataException($"The scene is outside the contract: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Ids start at 1, so an id of 0 is outside the accepted range.
    /// </summary>
    static int Id(JsonElement entry, string name) => CharacterSnapshot.Range(entry, name, 1, int.MaxValue);

    /// <summary>
    /// Cells run from 0 to 32767.
    /// </summary>
    static int Cell(JsonElement entry, string name) => CharacterSnapshot.Range(entry, name, 0, 32767);
}
