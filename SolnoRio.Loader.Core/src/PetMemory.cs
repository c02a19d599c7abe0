using System;
using System.Collections.Generic;
using System.Linq;

namespace SolnoRio.Loader.Core;

/// <summary>
/// What a character's pets are doing on this map, kept between ticks: the last
/// target each was sent at and when, how each mate moved, and the partner's
/// morph and skill use as the server announced them.
/// </summary>
public sealed class PetMemory
{
    /// <summary>The partner skill slots the bot tracks.</summary>
    public const int PartnerSlots = 3;

    /// <summary>
    /// The last morph event seen for any mate except the beast. A partner skill in slot 0 adopts
    /// this entity as the partner, together with this morph.
    /// </summary>
    private int _lastMorphId;
    private int _lastMorph;
    /// <summary>
    /// The morph that the known partner skills belong to. A different morph clears them.
    /// </summary>
    private int _partnerMorph;

    /// <summary>The monster the beast was last commanded at on this map, 0 when
    /// none.</summary>
    public int LastTargetId { get; set; }

    /// <summary>The monster the partner was last commanded at on this map, 0
    /// when none.</summary>
    public int PartnerTargetId { get; set; }

    /// <summary>The partner's entity id, 0 when none is out or the bot has not
    /// seen one.</summary>
    public int PartnerId { get; set; }

    /// <summary>Counts the server's refusals of partner orders.</summary>
    public int PartnerRefusals { get; set; }

    /// <summary>The transformed partner's own skills, slot by slot, 0 where the
    /// bot has not seen that skill; null when none are known.</summary>
    public int[] PartnerSkills { get; set; }

    /// <summary>The sequence number of the last event this memory has read, so
    /// that events already read in an earlier tick are not acted on twice.</summary>
    public long SignalSeq { get; set; }

    /// <summary>When the pet was last ordered at its target; the repeat
    /// cool-down goes by this.</summary>
    public long LastOrderAtMs { get; set; } = long.MinValue / 2;

    /// <summary>When the partner was last ordered at its target.</summary>
    public long PartnerOrderAtMs { get; set; } = long.MinValue / 2;

    /// <summary>Until when the partner is taken as absent while a tick brings no
    /// read of it.</summary>
    public long PartnerAbsentUntilMs { get; set; } = long.MinValue / 2;

    /// <summary>
    /// Move state is kept apart for each mate, so one mate's walk cool-down or hold never gates the
    /// other.
    /// </summary>
    public MateMoves PetMoves { get; } = new();
    public MateMoves PartnerMoves { get; } = new();

    /// <summary>When each of the pet's skills is ready again.</summary>
    public Dictionary<int, long> SkillReadyAtMs { get; } = new();

    /// <summary>When each of the partner's slots is ready again.</summary>
    public long[] PartnerSkillReadyAtMs { get; } = new long[PartnerSlots];

    /// <summary>Folds the event log's new entries into what the bot carries:
    /// the partner's transform and skills as the server announced them.</summary>
    public void Observe(IReadOnlyList<EffectSignal> signals, int petId)
    {
        ArgumentNullException.ThrowIfNull(signals);
        // Only entries newer than SignalSeq are read, in sequence order, so an entry read in an
        // earlier tick is skipped and the latest entry sets the state.
        foreach (var s in signals.Where(x => x.Seq > SignalSeq).OrderBy(x => x.Seq))
        {
            // Advanced before any skip below, so an ignored entry is not read again either.
            SignalSeq = s.Seq;
            if (s.Kind == EffectSignalKind.MateMorph && s.EntityId != petId)
            {
                _lastMorphId = s.EntityId;
                _lastMorph = s.Effect;
                // Other mates' morphs are remembered only for the slot-0 adoption below.
                if (s.EntityId != PartnerId) continue;
                // A morph of 0, or a change of morph, drops the skills learned under the old one.
                // Repeating the same morph keeps them.
                if (s.Effect == 0 || s.Effect != _partnerMorph) PartnerSkills = null;
                _partnerMorph = s.Effect;
            }
            else if (s.Kind == EffectSignalKind.PartnerSkill)
            {
                var slot = s.State;
                // Slots outside 0 to PartnerSlots - 1 are ignored, since the array has only
                // PartnerSlots entries.
                if (slot < 0 || slot >= PartnerSlots) continue;
                // Slot 0 marks a new partner, so the mate of the last morph event becomes the
                // partner along with that morph.
                if (s.State == 0 && _lastMorphId != 0)
                {
                    PartnerId = _lastMorphId;
                    _partnerMorph = _lastMorph;
                }
                // Created on the first skill after a clear. Slots not yet announced stay 0.
                PartnerSkills ??= new int[PartnerSlots];
                PartnerSkills[s.State] = s.Effect;
            }
        }
    }
}

public sealed class PetSaid
{
    public string Partner { get; set; }
}
