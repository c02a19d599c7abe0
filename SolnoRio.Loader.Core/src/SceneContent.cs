namespace SolnoRio.Loader.Core;

/// <summary>
/// What the character sees around it: monsters, NPCs, players and drops on the ground, whether it
/// sits, when the agent knows, and the portals of its map.
/// </summary>
public sealed record SceneContent(
    IReadOnlyList<NearbyMonster> Monsters,
    IReadOnlyList<NearbyNpc> Npcs,
    IReadOnlyList<NearbyPlayer> Players,
    IReadOnlyList<NearbyItem> Items,
    bool? Sitting = null,
    IReadOnlyList<NearbyPortal>? Portals = null);
