using System.Collections.Frozen;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The game moment a recorded action was taken against, stored inside <see cref="ActionStep"/> and
/// a <see cref="ActionPlan"/>. Every real step NOSTALE acts on names an entity by its id: a
/// command the player picks, a kill, a pickup, a target heal. Between two steps that answer a
/// packet, the game moves on: a conversation ends, a monster dies or walks off, a loot drop is
/// picked up or times out. Replaying an id chosen for one scene then mostly acts on a different
/// one.
///
/// This record lets the agent refuse the replay and say why. A placeholder it would ignore
/// (<see cref="EntityKind.Self"/>) and one it already requires (<see cref="EntityKind.Ground"/>,
/// whose uid is the position data the bot replays) carry no information here, so only a concrete
/// id is sent.
/// </summary>
public sealed record ActionContext(
    /// <summary>
    /// The character the selection was taken on. A selection is a game's answer of shape
    /// <c>(card_type, uid, entity_id)</c> where the entity is the player's own slot (slot 0 is
    /// never suppressed), so NOSTALE self-casts whatever targets it; before this existed, only the
    /// card type could be checked and the account's home character was refused outright.
    /// </summary>
    int CharacterId,
    int MapId,
    /// <summary>Increments on every map change; equal for every step of one continuous walk.</summary>
    long SceneEpoch);
