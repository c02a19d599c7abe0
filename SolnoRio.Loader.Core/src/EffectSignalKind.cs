namespace SolnoRio.Loader.Core;

/// <summary>What an effect-log entry says: an effect announced on an entity, a mate's morph, or a partner skill.</summary>
public enum EffectSignalKind
{
    Announced,
    MateMorph,
    PartnerSkill,
}
