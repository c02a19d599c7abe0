using System.Collections.Concurrent;

namespace SolnoRio.Loader.Core;

/// <summary>The maps each NPC was seen on, learned from what the characters see.</summary>
public static class NpcMaps
{
    private static readonly ConcurrentDictionary<int, IReadOnlyList<int>> Maps = new();

    /// <summary>Keeps the NPCs in sight on the map.</summary>
    public static void Seen(int map, IEnumerable<NearbyNpc> npcs)
    {
        ArgumentNullException.ThrowIfNull(npcs);
        foreach (var npc in npcs)
        {
            Maps.AddOrUpdate(npc.VNum, _ => [map], (_, known) => known.Contains(map) ? known : [.. known, map]);
        }
    }

    /// <summary>The maps the NPC was seen on, first seen first; empty when it was never seen.</summary>
    public static IReadOnlyList<int> Of(int npcVNum) => Maps.GetValueOrDefault(npcVNum) ?? [];
}
