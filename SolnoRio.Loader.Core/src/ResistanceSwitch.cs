using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Core;

/// <summary>How the switch behaves while a fight goes on.</summary>
public sealed record ResistanceSwitchOptions(bool SwitchInFight, bool Restore)
{
    /// <summary>true to switch to the pair of another element while a fight goes on.</summary>
    public bool SwitchInFight { get; init; } = SwitchInFight;
    /// <summary>true to put the usual pair back once the fight is over.</summary>
    public bool Restore { get; init; } = Restore;
    /// <summary>Whether the fight's pair stays on on this map after the fight; null keeps it on no map.</summary>
    public Func<int, bool>? KeepOn { get; init; }
}

/// <summary>What the engine remembers between two decisions about the resistance gear.</summary>
public sealed class ResistanceMemory
{
    /// <summary>The element the worn pair resists, 1..4; 0 means the usual pair is worn.</summary>
    public int FightElement { get; set; }
    /// <summary>The pair worn before the first fight, the slot to the vnum; null when it holds nothing.</summary>
    public Dictionary<int, int>? Usual { get; set; }
    /// <summary>The time a fight was last seen, unix ms.</summary>
    public long LastFightMs { get; set; }
    /// <summary>The time the fight's element was last set, unix ms.</summary>
    public long ElementSinceMs { get; set; }
    /// <summary>The earliest time for the next wear, unix ms.</summary>
    public long NextWearAtMs { get; set; }
    /// <summary>The vnum with a wear still being looked for; 0 when there is none.</summary>
    public int AskedVNum { get; set; }
    /// <summary>The time until which the asked piece is waited for, unix ms.</summary>
    public long AskedUntilMs { get; set; }
    /// <summary>The times a piece has been asked for, the vnum to the tries.</summary>
    public Dictionary<int, int> Tries { get; } = new();
}

/// <summary>Wears the pair that resists a fight, off a found monster's element.</summary>
public static class ResistanceSwitch
{
    /// <summary>A monster counts as close within this many cells.</summary>
    public const int NearCells = 5;

    /// <summary>Nothing in a fight this long means it is over, so the usual pair comes back.</summary>
    public const long FightOverMs = 15_000;
    /// <summary>The time between two wears.</summary>
    public const long WearGapMs = 500;
    /// <summary>The time an element is kept before the fight may switch to another.</summary>
    public const long ElementHoldMs = 3_000;
    /// <summary>The time a monster that has hit still counts for the fight.</summary>
    public const long HitHoldMs = 10_000;
    /// <summary>The time a wear's effect is waited for in the gear: past this the wear had no effect.</summary>
    public const long PieceShowMs = 1_500;
    /// <summary>The times the same piece can be asked for.</summary>
    public const int MaxPieceTries = 2;
    /// <summary>The time a target is remembered, in ms.</summary>
    public const long TargetMemoryMs = 10_000;
    /// <summary>The entity type of the character itself.</summary>
    public const int PlayerType = 1;
    /// <summary>The times a piece can be asked for on a partner.</summary>
    public const int PartnerTries = 1;

    /// <summary>The element for the resistance the fight's monsters are weak to, or 0 when they have none that can be told.</summary>
    /// <param name="hitting">The monsters that have hit within the fight window.</param>
    /// <param name="targetElement">The element of the monster already chosen as the target, 0 when none.</param>
    /// <param name="fightElement">The element asked for while the fight is going, 0 between fights.</param>
    /// <param name="attackerNear">True when a monster is within <see cref="NearCells"/> cells.</param>
    public static int Choose(IReadOnlyList<int> hitting, int targetElement, int fightElement, bool attackerNear)
    {
        ArgumentNullException.ThrowIfNull(hitting);
        if (hitting.Count > 0)
        {
            // The target's element wins if it is among the hitters, then the current fight
            // element, then the first hitter.
            return targetElement > 0 && hitting.Contains(targetElement) ? targetElement
                : hitting.Contains(fightElement) ? fightElement
                : hitting[0];
        }
        // With no hits, a nearby monster keeps the current fight element; otherwise the target's
        // element is used, which may be 0.
        return attackerNear && fightElement > 0 ? fightElement : targetElement;
    }

    /// <summary>The element of a fight's attackers: the alive monster that has hit with a known element, the target first, then the closest and lowest id; else the target's own element.</summary>
    public static int ElementOfFight(GameNames names, IReadOnlyList<NearbyMonster> monsters, Position self,
        IReadOnlyCollection<long> attackers, long? target)
    {
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(monsters);
        ArgumentNullException.ThrowIfNull(self);
        ArgumentNullException.ThrowIfNull(attackers);
        var hit = monsters
            .Where(monster => monster.HpPercent is not 0 && attackers.Contains(monster.Id))
            .OrderBy(monster => monster.Id == target ? 0 : 1)
            .ThenBy(monster => Distance(self, monster))
            .ThenBy(monster => monster.Id)
            .Select(monster => ResistanceGear.ElementOfMonster(names, monster.VNum))
            .FirstOrDefault(element => element > 0);
        if (hit > 0)
        {
            return hit;
        }
        // Here the target counts even if it hasn't hit, as long as it is alive.
        var chosen = target is null ? null : monsters.FirstOrDefault(monster => monster.Id == target && monster.HpPercent is not 0);
        return chosen is null ? 0 : ResistanceGear.ElementOfMonster(names, chosen.VNum);
    }

    /// <summary>The element of the closest alive monster within <see cref="NearCells"/> cells; 0 when there is none.</summary>
    public static int ElementOfFight(GameNames names, IReadOnlyList<NearbyMonster> monsters, Position self)
    {
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(monsters);
        ArgumentNullException.ThrowIfNull(self);
        var monster = monsters
            .Where(monster => monster.HpPercent is not 0 && Distance(self, monster) <= NearCells)
            .OrderBy(monster => Distance(self, monster)).ThenBy(monster => monster.Id)
            .FirstOrDefault();
        return monster is null ? 0 : ResistanceGear.ElementOfMonster(names, monster.VNum);
    }

    /// <summary>The resistance gear's next step: a switch to what resists the fight, the usual pair back once it is over.</summary>
    public static EngineDecision Decide(ResistanceSwitchOptions options, GameNames names,
        IReadOnlyList<BagContent> bags, int element, ActionContext context, ResistanceMemory memory, long nowMs, long holdMs = ElementHoldMs,
        GearReadings? readings = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(bags);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(memory);
        var worn = bags.FirstOrDefault(bag => bag.Type == InventoryBoard.WornBag)?.Items ?? Array.Empty<ItemEntry>();
        foreach (var item in worn)
        {
            // A piece that now shows as worn gets its tries cleared, so it may be asked for again
            // in a later fight.
            memory.Tries.Remove(item.VNum);
        }

        if (element > 0)
        {
            // This is refreshed on every call that sees an element, so FightOverMs counts from the
            // last sighting, not from the start.
            memory.LastFightMs = nowMs;
            // The first element of a fight is always taken. Another one replaces it only with
            // SwitchInFight, and only after holdMs. Example: set at 10_000 with the default hold,
            // it can change from 13_000 on.
            if (element != memory.FightElement && (memory.FightElement == 0 || (options.SwitchInFight && nowMs - memory.ElementSinceMs >= holdMs)))
            {
                memory.FightElement = element;
                memory.ElementSinceMs = nowMs;
            }

            var plan = ResistanceGear.Plan(bags, memory.FightElement, names, readings);
            if (plan.Steps.Count == 0)
            {
                return EngineDecision.Wait("the worn pair fits the fight");
            }
            // The usual pair is noted once, before the first wear of a fight, so a later switch
            // can't overwrite it with fight gear. Nothing is noted when the worn pair already
            // fits.
            memory.Usual ??= WornPair(bags);
            foreach (var step in plan.Steps)
            {
                // A piece asked for MaxPieceTries times is skipped, and the next step in the plan
                // gets its turn.
                if (memory.Tries.GetValueOrDefault(step.VNum) < MaxPieceTries)
                {
                    return Wear(context, step.Slot, step.VNum, memory, nowMs, "wear the pair that resists the fight");
                }
            }
            return EngineDecision.Wait("the pair was not put on: it stays as it is");
        }

        if (memory.FightElement == 0 && memory.Usual is null)
        {
            // Nothing was worn off a monster and no usual pair was noted: nothing to do.
            return EngineDecision.Wait("no fight");
        }
        // Up to 15 s without an element still counts as the same fight, so the pair isn't swapped
        // back and forth between monsters.
        if (nowMs - memory.LastFightMs < FightOverMs)
        {
            return EngineDecision.Wait("the fight may go on");
        }
        // The fight is over, but the pair stays on while the map keeps it.
        if (memory.FightElement != 0 && options.KeepOn?.Invoke(context.MapId) == true)
        {
            return EngineDecision.Wait("the event goes on: the pair stays on");
        }
        // This is cleared before restoring, so the next fight's first element is taken at once,
        // without waiting out the hold.
        memory.FightElement = 0;
        if (options.Restore && memory.Usual is { } usual)
        {
            var main = bags.FirstOrDefault(bag => bag.Type == 0)?.Items ?? Array.Empty<ItemEntry>();
            foreach (var (slot, vnum) in usual)
            {
                var onSlot = worn.FirstOrDefault(item => item.Slot == slot);
                // A usual piece that is already on its slot, or that has run out of tries, is
                // passed over.
                if ((onSlot is null || onSlot.VNum != vnum) && memory.Tries.GetValueOrDefault(vnum) < MaxPieceTries)
                {
                    // The usual piece is looked for by its vnum in the main bag.
                    var inBag = main.FirstOrDefault(item => item.VNum == vnum);
                    if (inBag is not null)
                    {
                        return Wear(context, inBag.Slot, vnum, memory, nowMs, "wear the usual pair again");
                    }
                }
            }
        }
        // This is reached once no usual piece is left to put on: all are on, out of tries, or gone
        // from the main bag. The next fight notes the pair again.
        memory.Usual = null;
        return EngineDecision.Wait("no fight");
    }

    /// <summary>The partner's next step: its pair worn to resist the fight; pieces in <paramref name="keep"/> are left in the bag.</summary>
    public static EngineDecision DecidePartner(GameNames names, IReadOnlyList<BagContent> bags, int element,
        ActionContext context, PartnerWorn partner, ResistanceMemory memory, long nowMs, IReadOnlyCollection<int>? keep = null)
    {
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(bags);
        ArgumentNullException.ThrowIfNull(partner);
        ArgumentNullException.ThrowIfNull(memory);
        var worn = new List<ItemEntry>();
        if (partner.Gloves > 0)
        {
            // The slot is set to the equipment type so that Plan finds these pieces by Slot, as it
            // does in the worn bag.
            worn.Add(new ItemEntry(ResistanceGear.GlovesType, partner.Gloves, 1, null, null, null, null, ResistanceGear.GlovesType));
        }
        if (partner.Boots > 0)
        {
            worn.Add(new ItemEntry(ResistanceGear.BootsType, partner.Boots, 1, null, null, null, null, ResistanceGear.BootsType));
        }
        // A piece the partner wears now may be asked for again later.
        foreach (var item in worn)
        {
            memory.Tries.Remove(item.VNum);
        }
        // Tries are cleared before this check, so worn pieces are released even between fights.
        if (element is < 1 or > 4)
        {
            return EngineDecision.Wait("no fight for the partner");
        }
        // No readings are passed, so the partner's pieces are scored by their filed resistance
        // only.
        var plan = ResistanceGear.Plan(bags, element, names, worn: worn, keep: keep);
        foreach (var step in plan.Steps)
        {
            // The partner allows a single ask per piece, and a clear comes only when the piece
            // shows as worn.
            if (memory.Tries.GetValueOrDefault(step.VNum) < PartnerTries)
            {
                // Adding 1 keeps a partner in slot 0 apart from 0, which Wear takes to mean the
                // character.
                return Wear(context, step.Slot, step.VNum, memory, nowMs, "put the pair that resists the fight on the partner", partner.Slot + 1);
            }
        }
        return EngineDecision.Wait(plan.Steps.Count == 0 ? "the partner's pair fits the fight" : "the partner's pair was not put on: it stays as it is");
    }

    /// <summary>Ask for a wear, not before the gap since the last one has run out and not while the last one is still awaited.</summary>
    private static EngineDecision Wear(ActionContext context, int slot, int vnum, ResistanceMemory memory, long nowMs, string reason, int mate = 0)
    {
        if (nowMs < memory.NextWearAtMs)
        {
            return EngineDecision.Wait("waiting before the next piece");
        }
        // The same piece is awaited until PieceShowMs runs out; a different piece needs only the
        // gap.
        if (memory.AskedVNum == vnum && nowMs < memory.AskedUntilMs)
        {
            return EngineDecision.Wait("waiting for the piece to show in the bags");
        }
        // Tries count asks, not successes. An ask that never shows still uses one up.
        memory.Tries[vnum] = memory.Tries.GetValueOrDefault(vnum) + 1;
        // Example: an ask at 1_000 allows the next wear from 1_500, and the same piece is awaited
        // until 2_500.
        memory.NextWearAtMs = nowMs + WearGapMs;
        memory.AskedVNum = vnum;
        memory.AskedUntilMs = nowMs + PieceShowMs;
        var request = mate == 0
            ? AgentActRequest.Wear(context, slot, vnum)
            : AgentActRequest.WearOnPartner(context, slot, vnum, mate);
        return EngineDecision.Act(request, reason);
    }

    /// <summary>The gloves and boots worn now, keyed by the slot.</summary>
    private static Dictionary<int, int> WornPair(IReadOnlyList<BagContent> bags)
    {
        var pair = new Dictionary<int, int>();
        foreach (var item in bags.FirstOrDefault(bag => bag.Type == InventoryBoard.WornBag)?.Items ?? Array.Empty<ItemEntry>())
        {
            if (item.Slot is ResistanceGear.GlovesType or ResistanceGear.BootsType)
            {
                pair[item.Slot] = item.VNum;
            }
        }
        return pair;
    }

    /// <summary>The chebyshev distance to a monster from its last position, in cells.</summary>
    private static int Distance(Position self, NearbyMonster monster)
    {
        // Example: from (10, 10) to (13, 15) is max(3, 5) = 5, which still counts as near.
        return Math.Max(Math.Abs(self.X - monster.X), Math.Abs(self.Y - monster.Y));
    }
}

/// <summary>The partner's worn gloves and boots.</summary>
public sealed record PartnerWorn(int Slot, int Id, int Gloves, int Boots, long AgeMs);
