using System;
using System.Globalization;
using System.Linq;
using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The options the pet support behaviours run under.
/// </summary>
/// <param name="RepeatMs">The gap a repeated order keeps.</param>
/// <param name="Own">Whether the pets' own items are handled.</param>
/// <param name="Kinds">The item kinds the pickup handles.</param>
/// <param name="ExcludeKinds">Whether <paramref name="Kinds"/> names the kinds NOT picked up.</param>
/// <param name="PickedKinds">Reads the kinds already taken this run.</param>
/// <param name="Fights">
/// Whether a monster is confirmed hostile to the player: attack skills are
/// sent only at hostility.
/// </param>
/// <param name="Skills">The skill book over the game data.</param>
/// <param name="Partner">Whether the partner is handled too.</param>
/// <param name="Follows">What the pet follows, or none.</param>
public sealed record PetSupportOptions(
    int RepeatMs = PetSupportOptions.DefaultRepeatMs,
    bool Own = false,
    IReadOnlyList<int>? Kinds = null,
    bool ExcludeKinds = false,
    Func<IReadOnlyList<int>>? PickedKinds = null,
    Func<int, bool>? Fights = null,
    MateSkills? Skills = null,
    bool Partner = true,
    Func<int?>? Follows = null)
{
    /// <summary>How close a stand holds the protected player.</summary>
    public const int StayNear = 3;

    /// <summary>How long the player waits while the pet arrives.</summary>
    public const int MoveWaitMs = 1500;

    /// <summary>The default gap a repeated order keeps.</summary>
    public const int DefaultRepeatMs = 1500;

    /// <summary>The smallest repeat gap allowed.</summary>
    public const int MinRepeatMs = 500;

    /// <summary>These options, refused when the repeat gap is under <see cref="MinRepeatMs"/>.</summary>
    public PetSupportOptions Checked()
    {
        // A gap of 400 ms is refused and one of 500 ms passes.
        if (RepeatMs < MinRepeatMs) {
            throw new ArgumentException(string.Create(
                CultureInfo.InvariantCulture,
                $"The pet cannot be told more often than every {MinRepeatMs} ms."));
        }

        // The same instance comes back, so the check can sit inline where the options are built.
        return this;
    }
}

/// <summary>
/// The skills the pets cast, read from the game data: which skills a
/// monster holds, what a ground or entity skill's range is, and how long
/// a skill's cooldown lasts.
/// </summary>
/// <param name="OfMonster">The skill numbers one monster holds, in dataset order.</param>
/// <param name="GroundRange">The range of a ground-target skill; null marks one that is not.</param>
/// <param name="CooldownMs">The gap between two casts of a skill.</param>
/// <param name="EntityRange">The range of an entity-target skill; null marks one that is not.</param>
public sealed record MateSkills(
    Func<int, IReadOnlyList<int>> OfMonster,
    Func<int, int?> GroundRange,
    Func<int, int> CooldownMs,
    Func<int, int?>? EntityRange = null)
{
    /// <summary>The shortest gap a pet waits between two casts of a skill.</summary>
    public const int MinCooldownMs = 1000;

    /// <summary>The skills of the loaded game.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="names"/> is null.</exception>
    public static MateSkills From(GameNames names)
    {
        ArgumentNullException.ThrowIfNull(names);
        // A skill missing from the game data gets null ranges and a 0 ms cooldown, which WaitMs
        // raises to MinCooldownMs.
        return new MateSkills(
            names.MonsterSkills,
            skill => names.GroundSkills.TryGetValue(skill, out int range) ? range : null,
            skill => names.Cooldowns.GetValueOrDefault(skill),
            skill => names.EntitySkills.TryGetValue(skill, out int range) ? range : null);
    }

    /// <summary>The gap between two casts of the skill, at least <see cref="MinCooldownMs"/>.</summary>
    public int WaitMs(int skill)
    {
        // A 300 ms cooldown waits 1000 ms, a 2500 ms one waits 2500 ms, and an unknown skill waits
        // 1000 ms.
        return Math.Max(MinCooldownMs, CooldownMs(skill));
    }

    /// <summary>
    /// The cell an explicit ground cast is directed to, or null at a
    /// target out of range: a ranged skill is aimed on the target, while
    /// a point-blank one stands on the caster.
    /// </summary>
    public static Position? GroundCell(int range, Position caster, Position target)
    {
        // A range of zero or below always gives the caster's own cell, however far the target
        // stands.
        if (range <= 0) {
            return caster;
        }

        // The larger axis gap counts, so a diagonal step costs one: from (10,10) to (13,12) is 3,
        // so range 3 aims at the target and range 2 gives null.
        int distance = Math.Max(Math.Abs(caster.X - target.X), Math.Abs(caster.Y - target.Y));
        return distance > range ? null : target;
    }
}

/// <summary>
/// The movement state of the pets, kept across runs.
/// </summary>
public sealed class MateMoves
{
    /// <summary>The pair of cells a move is held at, if any.</summary>
    public (Position Held, Position Cell)? HeldAt { get; set; }

    /// <summary>When the last move was sent, in milliseconds.</summary>
    public long LastMoveAtMs { get; set; } = long.MinValue / 2;

    public Position? Cell { get; set; }

    public bool? Sat { get; set; }
}

/// <summary>
/// The decision for the character's companions, derived only from facts the
/// game already sends. The beast is walked to its target, uses its ready
/// skills when the target is in reach and is otherwise sent at the monster;
/// the partner uses its own skills while transformed and is otherwise sent at
/// the monster too.
/// </summary>
public static class PetSupport
{
    /// <summary>The decision for the beast. The monster is the configured one
    /// if there is one, else the hunt's, or the beast's own pick.</summary>
    public static EngineDecision Decide(PetSupportOptions options, HuntOptions hunt, SceneContent scene,
        PetContent pet, ActionContext context, Position self, PetMemory memory, long nowMs)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(hunt);
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(pet);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(memory);

        if (!pet.Present) return EngineDecision.Wait("no pet is out");
        if (pet.CantAttack) return EngineDecision.Wait("the pet cannot attack now");
        // The beast's cell comes from the scene's npc list. When the beast is absent from it, its
        // target is picked from the character's cell and no reach is measured.
        var appeared = scene.Npcs.FirstOrDefault(npc => npc.Id == pet.Id);
        var at = appeared is null ? null : new Position(appeared.X, appeared.Y);
        var target = Target(options, hunt, scene, at ?? self, self, memory);
        if (target is null)
        {
            if (options.Follows is not null && at is not null)
            {
                // Largest-axis distance: a pet at 10,10 with its character at 13,14 is 4 away and
                // is walked back. At 3 or fewer it counts as beside the character.
                if (Math.Max(Math.Abs(at.X - self.X), Math.Abs(at.Y - self.Y)) > PetSupportOptions.StayNear &&
                    !pet.CantMove && pet.Speed > 0)
                {
                    // Cleared so the beast's own pick does not hold on to the target it is
                    // leaving.
                    memory.LastTargetId = 0;
                    var held = Held(scene, self, at, memory.PetMoves, "pet");
                    if (held is not null) return EngineDecision.Wait(held);
                    // A walk order goes out at most once per 1500 ms after PetMoves.LastMoveAtMs.
                    // Between orders the pet is left to finish walking.
                    if (nowMs - memory.PetMoves.LastMoveAtMs >= PetSupportOptions.MoveWaitMs)
                    {
                        memory.PetMoves.LastMoveAtMs = nowMs;
                        return EngineDecision.Act(AgentActRequest.PetWalk(context, self.X, self.Y, false),
                            "walk the pet back to its character");
                    }
                    return EngineDecision.Wait("the pet is walking back to its character");
                }
            }
            return EngineDecision.Wait("no monster for the pet in reach");
        }

        var skills = options.Skills;
        // The target's cell is set only when the pet's own cell is known, because reach needs
        // both.
        var observed = at is null ? null : new Position(target.X, target.Y);
        // A skill standing in reach wins over any move.
        if (skills is not null && at is not null && observed is not null)
        {
            // Skills whose ready time has passed, or was never recorded, are tried in the order
            // OfMonster gives them. The first usable one is cast.
            foreach (var id in skills.OfMonster(pet.Vnum)
                         .Where(skill => memory.SkillReadyAtMs.GetValueOrDefault(skill, long.MinValue) <= nowMs))
            {
                var ground = skills.GroundRange(id);
                if (ground is { } landsIn)
                {
                    // A skill with a ground range of 0 or less is skipped here and never tried as
                    // an entity skill.
                    if (landsIn <= 0) continue;
                    var cell = MateSkills.GroundCell(landsIn, at, observed);
                    // With no cell to land on, the next skill is tried.
                    if (cell is null) continue;
                    memory.SkillReadyAtMs[id] = nowMs + skills.WaitMs(id);
                    return EngineDecision.Act(AgentActRequest.PetSkill(context, id, "npc", pet.Id, cell),
                        FormattableString.Invariant($"the pet's skill {id} at {cell.X},{cell.Y}"));
                }
                // An entity skill needs the pet within its range of the target, by the same
                // largest-axis distance.
                if (skills.EntityRange?.Invoke(id) is { } reaches && reaches > 0 &&
                    Math.Max(Math.Abs(at.X - observed.X), Math.Abs(at.Y - observed.Y)) <= reaches)
                {
                    memory.SkillReadyAtMs[id] = nowMs + skills.WaitMs(id);
                    return EngineDecision.Act(AgentActRequest.PetSkill(context, id, "monster", target.Id),
                        FormattableString.Invariant($"the pet's skill {id} on the monster"));
                }
            }
        }
        if (at is not null)
        {
            // Only a gap of more than one cell on an axis counts as not reached, so a diagonal
            // neighbour is close enough.
            if (Math.Max(Math.Abs(at.X - target.X), Math.Abs(at.Y - target.Y)) > 1)
            {
                if (pet.CantMove || pet.Speed <= 0) return EngineDecision.Wait("the pet cannot move now");
                // Set on walking, so OwnTarget keeps this monster on the next tick.
                memory.LastTargetId = target.Id;
                var held = Held(scene, self, at, memory.PetMoves, "pet");
                if (held is not null) return EngineDecision.Wait(held);
                if (nowMs - memory.PetMoves.LastMoveAtMs >= PetSupportOptions.MoveWaitMs)
                {
                    memory.PetMoves.LastMoveAtMs = nowMs;
                    return EngineDecision.Act(AgentActRequest.PetWalk(context, target.X, target.Y, false),
                        "walk the pet to the monster");
                }
                return EngineDecision.Wait("the pet is walking to its target");
            }
        }
        // Reached, or the pet is not in the scene: any ready skill is tried.
        if (skills is not null)
        {
            // Reach is not checked here: any skill with a positive entity range is cast on the
            // monster outright, and a ground skill of a pet not in the scene lands on the monster.
            var caster = at ?? new Position(target.X, target.Y);
            foreach (var id in skills.OfMonster(pet.Vnum)
                         .Where(skill => memory.SkillReadyAtMs.GetValueOrDefault(skill, long.MinValue) <= nowMs))
            {
                if (skills.GroundRange(id) is { } landsIn)
                {
                    if (landsIn <= 0 || MateSkills.GroundCell(landsIn, caster, new Position(target.X, target.Y)) is null) continue;
                    memory.SkillReadyAtMs[id] = nowMs + skills.WaitMs(id);
                    // The cell is computed a second time for the order.
                    return EngineDecision.Act(AgentActRequest.PetSkill(context, id, "npc", pet.Id,
                            MateSkills.GroundCell(landsIn, caster, new Position(target.X, target.Y))),
                        FormattableString.Invariant($"the pet's skill {id} at {target.X},{target.Y}"));
                }
                if (skills.EntityRange?.Invoke(id) is { } reaches && reaches > 0)
                {
                    memory.SkillReadyAtMs[id] = nowMs + skills.WaitMs(id);
                    return EngineDecision.Act(AgentActRequest.PetSkill(context, id, "monster", target.Id),
                        FormattableString.Invariant($"the pet's skill {id} on the monster"));
                }
            }
        }
        // One order per target per cool-down.
        if (target.Id == memory.LastTargetId && nowMs - memory.LastOrderAtMs < options.RepeatMs)
            return EngineDecision.Wait("the pet already has this target");
        memory.LastTargetId = target.Id;
        memory.LastOrderAtMs = nowMs;
        // false marks the beast; DecidePartner passes true for the partner.
        return EngineDecision.Act(AgentActRequest.MateAttack(context, false, target.Id),
            "send the pet at the monster");
    }

    /// <summary>The decision for the partner: the transformed partner's own
    /// skill when one is ready and in reach, otherwise an order to attack the
    /// monster.</summary>
    public static EngineDecision DecidePartner(PetSupportOptions options, HuntOptions hunt, SceneContent scene,
        ActionContext context, Position self, PetMemory memory, long nowMs, PartnerContent read = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(memory);
        // The partner is absent when this tick's read says so, or, without a
        // read, until the absence wait runs out.
        if (!options.Partner || read is { Present: false } || (read is null && nowMs < memory.PartnerAbsentUntilMs))
            return EngineDecision.Wait("no partner is out");
        // A present read refreshes the partner's id. A read saying it is untransformed drops its
        // skills, and an unknown transform state keeps them.
        if (read is not null && read.Present)
        {
            memory.PartnerId = read.Id;
            memory.PartnerSkills = read.Transformed == false ? null : memory.PartnerSkills;
        }
        // A PartnerId of 0 means no partner is known, so no cell is looked up.
        var appeared = memory.PartnerId == 0 ? null : scene.Npcs.FirstOrDefault(npc => npc.Id == memory.PartnerId);
        var at = appeared is null ? null : new Position(appeared.X, appeared.Y);
        // The partner's target is measured from the character, not from the partner.
        var target = Target(options, hunt, scene, self, self, memory);
        if (target is null)
        {
            if (options.Follows is not null && at is not null)
            {
                // Unlike the beast, the partner's walk back is not gated on movement or speed.
                if (Math.Max(Math.Abs(at.X - self.X), Math.Abs(at.Y - self.Y)) > PetSupportOptions.StayNear)
                {
                    memory.PartnerTargetId = 0;
                    var held = Held(scene, self, at, memory.PartnerMoves, "partner");
                    if (held is not null) return EngineDecision.Wait(held);
                    if (nowMs - memory.PartnerMoves.LastMoveAtMs >= PetSupportOptions.MoveWaitMs)
                    {
                        memory.PartnerMoves.LastMoveAtMs = nowMs;
                        return EngineDecision.Act(AgentActRequest.PetWalk(context, self.X, self.Y, true),
                            "walk the partner back to its character");
                    }
                    return EngineDecision.Wait("the partner is walking back to its character");
                }
            }
            return EngineDecision.Wait("no monster for the partner in reach");
        }
        // A transformed partner fights on its own skills; the morph is taken
        // from the server's packets, and it ending clears them.
        var skilled = memory.PartnerSkills;
        var skills = options.Skills;
        if (skilled is not null && skills is not null && appeared is not null && at is not null)
        {
            var targetAt = new Position(target.X, target.Y);
            for (var slot = 0; slot < skilled.Length; slot++)
            {
                // Slots with an unknown skill (0) or one still cooling down are passed over.
                if (skilled[slot] <= 0 || memory.PartnerSkillReadyAtMs[slot] > nowMs) continue;
                // Ground before entity: a skill with a ground range is cast at a cell.
                if (skills.GroundRange(skilled[slot]) is { } landsIn)
                {
                    // A ground skill with no cell to land on falls through to the next slot
                    // without the entity check.
                    var cell = MateSkills.GroundCell(landsIn, at, targetAt);
                    if (cell is not null)
                    {
                        memory.PartnerSkillReadyAtMs[slot] = nowMs + skills.WaitMs(skilled[slot]);
                        return EngineDecision.Act(AgentActRequest.PartnerSkill(context, slot, cell),
                            FormattableString.Invariant($"the partner's skill {skilled[slot]} (slot {slot}) at {cell.X},{cell.Y}"));
                    }
                }
                else if (skills.EntityRange?.Invoke(skilled[slot]) is { } reaches && reaches > 0 &&
                         Math.Max(Math.Abs(at.X - targetAt.X), Math.Abs(at.Y - targetAt.Y)) <= reaches)
                {
                    memory.PartnerSkillReadyAtMs[slot] = nowMs + skills.WaitMs(skilled[slot]);
                    return EngineDecision.Act(AgentActRequest.PartnerSkillOn(context, slot, target.Id),
                        FormattableString.Invariant($"the partner's skill {skilled[slot]} (slot {slot}) on the monster {target.Id}"));
                }
            }
        }
        // The partner has its own target and order time, so its cool-down runs apart from the
        // beast's.
        if (target.Id == memory.PartnerTargetId && nowMs - memory.PartnerOrderAtMs < options.RepeatMs)
            return EngineDecision.Wait("the partner already has this target");
        memory.PartnerTargetId = target.Id;
        memory.PartnerOrderAtMs = nowMs;
        return EngineDecision.Act(AgentActRequest.MateAttack(context, true, target.Id),
            "send the partner at the monster");
    }

    /// <summary>What the client holds a mate to: none, or the short account of
    /// what it waits on.</summary>
    private static string Held(SceneContent scene, Position self, Position cell, MateMoves moves, string mate)
    {
        // The character stood up since the last read: a held anchor is dropped.
        var sitDown = moves.Sat == true && scene.Sitting == false;
        // Overwritten only after sitDown is computed, because that compares against the previous
        // read.
        moves.Sat = scene.Sitting;
        moves.Cell = cell;
        // While sitting, the hold is left as it is and re-checked once the character stands.
        if (scene.Sitting == true) return $"the {mate} sits with its character";
        // The hold ends when the character stood up, moved from where it was held, or the mate's
        // destination changed.
        if (moves.HeldAt is { } at && (sitDown || at.Held != self || (cell is not null && at.Cell is not null && cell != at.Cell)))
            moves.HeldAt = null;
        return moves.HeldAt is null ? null : $"the client holds the {mate} until it or its character moves";
    }

    /// <summary>The monster for a mate: the configured one while it lives,
    /// otherwise what the hunt chose, or the mate's own pick when it chooses
    /// on its own.</summary>
    private static NearbyMonster Target(PetSupportOptions options, HuntOptions hunt, SceneContent scene,
        Position from, Position self, PetMemory memory)
    {
        // Without Own, Follows names the monster. With no Follows, the hunt's target is used.
        if (!options.Own)
        {
            var request = options.Follows;
            if (request is null) return HuntEngine.TargetMonster(hunt, scene, self);
            var id = request();
            // Follows returning null means no target; it does not fall back to the hunt.
            if (id is null) return null;
            // HpPercent 0 counts as dead, so a dead or absent monster gives null.
            return scene.Monsters.FirstOrDefault(monster => monster.Id == id && monster.HpPercent != 0);
        }
        return OwnTarget(options, scene, from, memory);
    }

    /// <summary>The beast's own target: the last one while it lives, otherwise
    /// the nearest eligible monster.</summary>
    private static NearbyMonster OwnTarget(PetSupportOptions options, SceneContent scene, Position from, PetMemory memory)
    {
        var picked = options.PickedKinds?.Invoke();
        // Kinds from PickedKinds override the configured list, and ExcludeKinds does not apply to
        // them.
        var kinds = picked ?? options.Kinds ?? Array.Empty<int>();
        var exclude = picked is null && options.ExcludeKinds;
        // With no kinds configured the character's own fight rule decides;
        // otherwise a kind is eligible when it is listed, or not listed when
        // the list excludes.
        var eligibleKind = picked is null && kinds.Count == 0 && !exclude && options.Fights is not null
            ? options.Fights
            : (int kind) => kinds.Contains(kind) != exclude;
        var eligible = scene.Monsters.Where(monster => monster.HpPercent != 0 && eligibleKind(monster.VNum)).ToList();
        // The kept target stays while it lives.
        var kept = eligible.FirstOrDefault(monster => monster.Id == memory.LastTargetId);
        // Nearest by largest-axis distance, with ties going to the lowest id so the pick is
        // stable. Two monsters 2 away with ids 7 and 5 give 5.
        return kept ?? eligible.OrderBy(monster => Math.Max(Math.Abs(monster.X - from.X), Math.Abs(monster.Y - from.Y)))
            .ThenBy(monster => monster.Id).FirstOrDefault();
    }
}
