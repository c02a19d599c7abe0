/*
 * Each tick reads the agent's state, status, scene and character, in that order. While the status
 * shows a time-space room, a room memory (`_room`) carries what happened across ticks: doors
 * pressed, levers pulled, claims, leaves and pickups. The first tick outside a room drops that
 * memory. Out of rooms, the quest step either starts a trip through `TravelRunner`, which is kept
 * while the target map stays the same, or goes to `Decide`. `SendAsync` is the only place a
 * request leaves, and after a sent request it updates the room memory through `Sent`.
 */
using System.Globalization;
using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The driver of the quests and the time-spaces: each tick reads the character, then in a
/// time-space room lets <see cref="RouteEngine"/> (when the room has a route leg) or
/// <see cref="RoomEngine"/> with the group's <see cref="RoomExplorer"/> decide, and otherwise
/// plays the next step <see cref="QuestPlanner"/> gives for the quest in progress (the main quest
/// first). It sends at most one request a tick.
/// </summary>
public sealed class QuestRunner(IPlatformServices platform, AgentSession session, GameNames names, Func<long> clock)
{
    /// <summary>
    /// Pickup choices made outside rooms, counted by drop id. The count goes up when a pickup
    /// decision is chosen, whether or not the request is then sent, and `RoomEngine.Pickup` reads
    /// it back.
    /// </summary>
    private readonly Dictionary<int, int> _spent = [];
    /// <summary>
    /// Created on the first tick in a room and set back to null on the first tick outside one, so a
    /// later entry starts from a fresh memory.
    /// </summary>
    private RoomRun? _room;
    private TravelRunner? _travel;
    /// <summary>
    /// The map `_travel` was built for; a step on any other map builds a new runner.
    /// </summary>
    private int _travelTarget;

    /// <summary>The skill the fights are cast with; without one a fight stops the run.</summary>
    public int? CastId { get; init; }

    /// <summary>How finished rooms are left.</summary>
    public QuestTuning? Tuning { get; init; }

    /// <summary>The portals a step on another map is reached by; without it such a step stops the run.</summary>
    public PortalGraph? Graph { get; init; }

    /// <summary>Told the game build when a trip learned a portal, so the owner keeps the graph.</summary>
    public Action<string>? Learned { get; init; }

    /// <summary>The leg of the time-space route for a room, null for a room without one.</summary>
    public Func<RoomShown, RouteLeg?>? Route { get; init; }

    public async Task<QuestTick> TickAsync(CancellationToken cancellationToken)
    {
        // Null identity, map or position means the tick only waits. Nothing else is read until all
        // three are present.
        var state = await platform.GetAgentStateAsync(session, cancellationToken).ConfigureAwait(false);
        if (state.Identity.Value is not { } identity || state.Map.Value is not { } map || state.Position.Value is not { } self)
        {
            return new QuestTick("wait", null, null, "the character is not readable yet", null, null);
        }
        // The scene epoch goes into every request built from this context.
        var context = new ActionContext(identity.Id, map.Id, state.Epochs.Scene);
        var status = await platform.ReceiveAsync(session, "status", cancellationToken).ConfigureAwait(false);
        // A missing scene becomes an empty one, so the lookups below find nothing instead of
        // failing.
        var scene = (await platform.GetAgentSceneAsync(session, cancellationToken).ConfigureAwait(false)).Scene.Value
            ?? new SceneContent([], [], [], []);
        // NPCs in sight are passed to `NpcMaps.Seen` with the current map on every tick, whether
        // in a room or not.
        NpcMaps.Seen(map.Id, scene.Npcs);
        var character = await platform.GetAgentCharacterAsync(session, cancellationToken).ConfigureAwait(false);
        var bags = character.Inventory.Value;
        if (bags is not null)
        {
            // The bags are noted before any decision, so the check of `TimeSpaceSeeds.Short` in
            // `Decide` sees this tick's inventory.
            TimeSpaceSeeds.Note(identity.Id, bags);
        }

        // The room check comes before the quests are read, so a room is played even while the
        // quest list is unreadable.
        if (RoomEngine.InRoom(status.Room))
        {
            var decision = InRoom(status.Room!, scene, context, self, character.Group.Value, clock());
            // `InRoom` always assigns `_room` before returning, so `_room!.Quest` is the quest
            // noted when this room run began.
            return await SendAsync(decision, _room!.Quest, "time-space room", self, cancellationToken).ConfigureAwait(false);
        }
        // Leaving the room drops its memory; `_pendingQuest` is kept.
        _room = null;

        if (character.Quests.Value is not { } quests)
        {
            return new QuestTick("wait", null, null, "the quests are not readable yet", null, null);
        }
        // The main quest leads, the others follow by slot; a quest without a definition is passed over.
        var (entry, step) = quests.Quests
            .OrderBy(quest => quest.Slot == QuestChips.MainQuestSlot ? 0 : 1).ThenBy(quest => quest.Slot)
            .Select(quest => (Quest: quest, Definition: names.QuestDefinition(quest.Quest)))
            .Where(quest => quest.Definition is not null)
            .Select(quest => (quest.Quest, QuestPlanner.Next(quest.Definition!, quest.Quest, names.QuestScript(quest.Quest.Quest))))
            .FirstOrDefault();
        // `FirstOrDefault` on the tuples yields a null entry when no quest has a definition.
        if (entry is null)
        {
            return new QuestTick("stop", null, null, "no quest in progress that the game data describes", null, null);
        }
        var described = QuestPlanner.Describe(step, names);
        if (step.Kind == QuestStepKind.TimeSpace)
        {
            // Noted so that the `RoomRun` created when the character enters the time-space carries
            // this quest.
            _pendingQuest = entry.Quest;
        }
        // A place with map 0 or the current map is played here. Any other map starts or continues
        // a trip instead.
        if (step.Place is { Map: > 0 } place && place.Map != map.Id)
        {
            return await TravelAsync(place.Map, entry.Quest, described, cancellationToken).ConfigureAwait(false);
        }
        var act = Decide(step, entry.Quest, scene, context, self, bags, character.Skills.Value, status.Room);
        return await SendAsync(act, entry.Quest, described, self, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only set when a time-space step is planned, and read only when a new `RoomRun` is created.
    /// </summary>
    private int? _pendingQuest;

    /// <summary>The one thing to do for a quest step on its map.</summary>
    private EngineDecision Decide(
        QuestStep step, int quest, SceneContent scene, ActionContext context, Position self,
        IReadOnlyList<BagContent>? bags, IReadOnlyList<SkillEntry>? skills, RoomShown? outside)
    {
        // Items in bag 8 (worn gear) are left out, so use and wear only pick items that are
        // carried, not worn.
        var carried = bags?.Where(bag => bag.Type != WornBag).SelectMany(bag => bag.Items.Select(item => (Bag: bag.Type, Item: item))).ToList() ?? [];
        switch (step.Kind)
        {
            case QuestStepKind.Unsupported:
                return EngineDecision.Stop(QuestPlanner.Describe(step, names));
            case QuestStepKind.Use:
                return carried.FirstOrDefault(held => held.Item.VNum == step.Item) is { Item: not null } use
                    ? EngineDecision.Act(AgentActRequest.Use(context, use.Bag, use.Item.Slot, use.Item.VNum), "use the item")
                    : EngineDecision.Stop(Invariant($"item {step.Item} is not in the bags"));
            // When the item to wear is not carried, no case matches and the step falls through to
            // the NPC talk below.
            case QuestStepKind.Wear when carried.FirstOrDefault(held => held.Item.VNum == step.Item) is { Item: not null } wear:
                return EngineDecision.Act(AgentActRequest.Wear(context, wear.Item.Slot, wear.Item.VNum), "wear the item");
            case QuestStepKind.GoTo:
                // Any distance above 0 walks, so the character must reach the exact cell before it
                // waits.
                return Distance(self, step.Place!.X, step.Place.Y) > 0
                    ? EngineDecision.Act(AgentActRequest.Walk(context, step.Place.X, step.Place.Y), "walk to the quest's place")
                    : EngineDecision.Wait("at the quest's place");
            case QuestStepKind.TimeSpace:
                // Any character short of seeds stops the run before the stone is walked to.
                if (TimeSpaceSeeds.Short([context.CharacterId]).Count > 0)
                {
                    return EngineDecision.Stop(Invariant($"the time-space needs {TimeSpaceSeeds.PerEntry} seeds (item {TimeSpaceSeeds.SeedVNum}): buy them"));
                }
                // The stone of the time-space, when the map shows one; without it the entry is asked where the character stands.
                var stone = outside?.Stones?.OrderBy(at => Distance(self, at.X, at.Y)).FirstOrDefault();
                // Beyond portal range of the nearest stone the character walks to it. Otherwise,
                // or with no stone shown, the entry is requested where it stands.
                return stone is not null && Distance(self, stone.X, stone.Y) > RoomEngine.PortalRange
                    ? EngineDecision.Act(AgentActRequest.Walk(context, stone.X, stone.Y), "walk to the time-space stone")
                    : EngineDecision.Act(AgentActRequest.TimeSpaceEnter(context, true), "enter the time-space");
            case QuestStepKind.Kill or QuestStepKind.Capture or QuestStepKind.Collect:
                // Collect tries a pickup of the quest item first, and only then hunts the target
                // monster.
                if (step.Kind == QuestStepKind.Collect
                    && RoomEngine.Pickup(scene, context, self, context.CharacterId, drop => _spent.GetValueOrDefault(drop), questItem: item => item == step.Item) is { } pickup)
                {
                    _spent[pickup.DropId] = _spent.GetValueOrDefault(pickup.DropId) + 1;
                    return pickup.Decision;
                }
                // Monsters at 0% HP are skipped. Among equal distances the lowest id wins, so the
                // same monster is picked each tick.
                var monster = scene.Monsters
                    .Where(monster => monster.VNum == step.Target && monster.HpPercent != 0)
                    .OrderBy(monster => Distance(self, monster.X, monster.Y)).ThenBy(monster => monster.Id)
                    .FirstOrDefault();
                if (monster is null)
                {
                    // With no monster, the talk block below is skipped for these kinds, leaving a
                    // walk to the quest's place or a wait.
                    break;
                }
                // A capture casts the first of the character's own skills listed in
                // `CaptureSkills`; a kill or collect uses the configured `CastId`.
                var cast = step.Kind == QuestStepKind.Capture
                    ? skills?.FirstOrDefault(skill => QuestPlanner.CaptureSkills.Contains(skill.VNum))?.CastId
                    : CastId;
                if (cast is not int castId)
                {
                    return EngineDecision.Stop(step.Kind == QuestStepKind.Capture
                        ? "the character has no capture skill"
                        : "choose the skill to fight with (a cast number)");
                }
                // Within cast range the monster is cast on; otherwise the character walks to its
                // cell.
                return Distance(self, monster.X, monster.Y) <= RoomEngine.CastRange
                    ? EngineDecision.Act(AgentActRequest.CastOnMonster(context, castId, monster.Id), "cast on the monster")
                    : EngineDecision.Act(AgentActRequest.Walk(context, monster.X, monster.Y), "walk to the monster");
            case QuestStepKind.Done:
                // The quest is handed in to the NPC its script names afterwards.
                var after = names.QuestScript(quest)?.TalkAfter ?? 0;
                if (after <= 0)
                {
                    return EngineDecision.Wait("the objective is reached: waiting for the quest to move on");
                }
                // The target becomes the hand-in NPC, and `break` leads into the NPC talk below.
                step = step with { Target = after };
                break;
        }

        // Talk, Bring, Wear, Inspect, CollectFromObject, StartAct and Done talk to their NPC.
        if (step.Kind is not (QuestStepKind.Kill or QuestStepKind.Capture or QuestStepKind.Collect)
            && scene.Npcs.Where(npc => npc.VNum == step.Target).OrderBy(npc => Distance(self, npc.X, npc.Y)).FirstOrDefault() is { } target)
        {
            // The nearest NPC with the target number is talked to within talk range, otherwise
            // walked to.
            return Distance(self, target.X, target.Y) <= EventModeEngine.TalkRange
                ? EngineDecision.Act(AgentActRequest.NpcRequest(context, target.Id), "talk to the NPC")
                : EngineDecision.Act(AgentActRequest.Walk(context, target.X, target.Y), "walk to the NPC");
        }
        // Not in sight: the place the quest names is walked to, otherwise it is waited for.
        return step.Place is { X: > 0 } place && Distance(self, place.X, place.Y) > EventModeEngine.TalkRange
            ? EngineDecision.Act(AgentActRequest.Walk(context, place.X, place.Y), "walk to the quest's place")
            : EngineDecision.Wait(Invariant($"nothing of number {step.Target} in sight"));
    }

    /// <summary>One step in a time-space room, with what the run remembers of the room and the group's map of the instance.</summary>
    private EngineDecision InRoom(RoomShown room, SceneContent scene, ActionContext context, Position self, GroupContent? group, long now)
    {
        // A missing `RoomX` counts as 0, while `RoomY` is taken as present.
        var here = (room.RoomX ?? 0, room.RoomY!.Value);
        // True only on the first tick of a run. It tells `RoomExplorer.For` that the instance is
        // being entered.
        var entering = _room is null;
        var run = _room ??= new RoomRun(_pendingQuest, now);
        // Keyed by the group id, or by the character id when ungrouped, so grouped members share
        // one explorer per map.
        var explorer = RoomExplorer.For(room.Map, group?.GroupId ?? context.CharacterId, now, entering);
        explorer.Seen(here, room.Portals);
        // A change of room cell means a door was crossed since the last tick.
        if (run.Here is { } before && before != here)
        {
            // A door crossed: the group learns where it led.
            if (run.Door is { } door)
            {
                // `run.Door` is the door recorded by `Sent`, so the explorer learns which room it
                // led to.
                explorer.Crossed(before, door, here);
                run.Door = null;
            }
            explorer.Progressed();
            // The side of the new room the character came in by, which `RoomEngine` receives as
            // `CameFrom`.
            run.CameFrom = RoomEngine.SideOf(here, before);
            run.Pressed.Clear();
            run.FirstRoom = false;
            run.WalkedFirst = false;
            // Restarting `Since` makes the waits for leader and group count from arrival in this
            // room, not from entry into the time-space.
            run.Since = now;
        }
        run.Here = here;
        run.Room = room;
        // Room and explorer are kept so that `Sent` can work out which door a portal request took.
        run.Explorer = explorer;

        // Drops are picked up before any route or room decision; `FightFirst` is passed on to
        // `Pickup`.
        if (RoomEngine.Pickup(scene, context, self, context.CharacterId, drop => run.Spent.GetValueOrDefault(drop), RoomEngine.FightFirst(room, scene)) is { } pickup)
        {
            run.Spent[pickup.DropId] = run.Spent.GetValueOrDefault(pickup.DropId) + 1;
            return pickup.Decision;
        }

        if (Route?.Invoke(room) is { } leg)
        {
            TimeSpaceRoutes.Note(leg);
            var order = group?.Members.OrderBy(member => member.Position).ToList() ?? [];
            // The leader is the member with the lowest `Position`; an ungrouped character leads
            // itself.
            var leader = order.Count == 0 || order[0].Id == context.CharacterId;
            if (RouteEngine.HoldsForLeader(run.FirstRoom, leader, order, scene, now - run.Since))
            {
                return EngineDecision.Wait(RouteEngine.WaitingForLeaderToStart);
            }
            if (RouteEngine.HoldsForGroup(run.FirstRoom, leader, order, scene, context.CharacterId, now - run.Since))
            {
                return EngineDecision.Wait(RouteEngine.WaitingForGroupInside);
            }
            // `|=` latches the flag: once the character has come within range of the walk-first
            // door, it stays true for this room.
            run.WalkedFirst |= leg.WalkFirst is { } first && RouteEngine.Door(room, first) is { } early
                && Distance(self, early.X, early.Y) <= RouteEngine.WalkFirstRange;
            return RouteEngine.Decide(leg, room, scene, context, self, CastId, leader, run.WalkedFirst,
                now >= run.LeverDueAtMs, RouteEngine.Pulls(order, scene, context.CharacterId));
        }

        // The callbacks read the room memory: doors taken per room, pulls and age per lever NPC,
        // and presses in this room.
        return RoomEngine.Decide(room, scene, context, self, CastId, run.Claims, run.Leaves, Tuning, run.CameFrom,
            taken: door => run.Taken.GetValueOrDefault((here, (door.X, door.Y))),
            explore: shown => explorer.Next(shown, here, (at, door) => run.Taken.GetValueOrDefault((at, door))),
            lever: npc => run.Levers.TryGetValue(npc, out var pulled) ? (pulled.Pulls, now - pulled.AtMs) : (0, 0),
            pressedHere: door => run.Pressed.GetValueOrDefault((door.X, door.Y)));
    }

    private async Task<QuestTick> TravelAsync(int target, int quest, string step, CancellationToken cancellationToken)
    {
        if (Graph is null)
        {
            // Without a graph, a step on another map stops the run instead of travelling.
            return new QuestTick("stop", quest, step, Invariant($"the quest goes on on map {target}: no portal graph to get there"), null, null);
        }
        if (_travel is null || _travelTarget != target)
        {
            // Without `Learned`, learned portals are handed to a callback that does nothing.
            _travel = new TravelRunner(platform, session, Graph, target, Learned ?? (_ => { })) { Clock = clock };
            _travelTarget = target;
        }
        var tick = await _travel.TickAsync(cancellationToken).ConfigureAwait(false);
        // The trip's tick is reported under this quest and step.
        return new QuestTick(tick.Status, quest, step, tick.Reason, tick.Sent, tick.Refusal);
    }

    private async Task<QuestTick> SendAsync(EngineDecision decision, int? quest, string step, Position self, CancellationToken cancellationToken)
    {
        if (decision.Kind != EngineKind.Act)
        {
            // Wait and stop decisions send nothing and leave the room memory as it is.
            return new QuestTick(decision.Kind == EngineKind.Stop ? "stop" : "wait", quest, step, decision.Reason, null, null);
        }
        var request = decision.Request!;
        var result = await platform.ActAsync(session, request, cancellationToken).ConfigureAwait(false);
        // The room memory changes only for a request that was actually sent while a room run
        // exists.
        if (result.Sent && _room is { } run)
        {
            Sent(run, request, self);
        }
        return new QuestTick("act", quest, step, decision.Reason, result.Sent, result.Reason);
    }

    /// <summary>What a sent request leaves in the room's memory: claims, leaves, the door pressed and the lever pulled.</summary>
    private void Sent(RoomRun run, AgentActRequest request, Position self)
    {
        switch (request.Action)
        {
            case "timeSpaceClaim":
                run.Claims++;
                break;
            case "timeSpaceLeave":
                run.Leaves++;
                break;
            case "portal" when run.Here is { } here:
                // The portal taken is the room's door nearest to the character.
                var door = run.Room?.Portals.OrderBy(portal => Distance(self, portal.X, portal.Y)).FirstOrDefault();
                if (door is null)
                {
                    break;
                }
                if (RoomExplorer.IsExit(door))
                {
                    run.Explorer?.ExitTried(request.Context.CharacterId);
                }
                // `Door` is read on the next tick, when the room changes, to tell the explorer
                // where this door led.
                run.Door = (door.X, door.Y);
                run.Pressed[(door.X, door.Y)] = run.Pressed.GetValueOrDefault((door.X, door.Y)) + 1;
                // `Taken` is keyed by room and door and survives room changes. `Pressed`, keyed by
                // door only, is cleared when a door is crossed.
                run.Taken[(here, (door.X, door.Y))] = run.Taken.GetValueOrDefault((here, (door.X, door.Y))) + 1;
                break;
            // A sent NPC request is counted as a lever pull, with the pull count and the time of
            // the pull.
            case "npcRequest" when request.Fields["npcId"] is int npc:
                var pulled = run.Levers.GetValueOrDefault(npc);
                run.Levers[npc] = (pulled.Pulls + 1, clock());
                // Sets when the next lever pull may happen, as now plus `LeverRetryMs`.
                run.LeverDueAtMs = clock() + RouteEngine.LeverRetryMs;
                break;
        }
    }

    /// <summary>
    /// Chebyshev distance: from (3,4) to (7,5) it is max(4,1) = 4, so diagonal steps count as one.
    /// </summary>
    private static int Distance(Position self, int x, int y) => Math.Max(Math.Abs(self.X - x), Math.Abs(self.Y - y));

    /// <summary>
    /// Formats numbers with the invariant culture, so messages read the same on any locale.
    /// </summary>
    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

    /// <summary>The bag of the worn gear, whose items are not carried to be used.</summary>
    private const int WornBag = 8;

    /// <summary>What the run remembers of the time-space it is in.</summary>
    private sealed class RoomRun(int? quest, long since)
    {
        public int? Quest { get; } = quest;
        /// <summary>
        /// Reset to the arrival time at each new room.
        /// </summary>
        public long Since { get; set; } = since;
        /// <summary>
        /// Cleared at the first door crossed; the waits for leader and group only hold while it is
        /// true.
        /// </summary>
        public bool FirstRoom { get; set; } = true;
        public bool WalkedFirst { get; set; }
        public (int X, int Y)? Here { get; set; }
        public (int X, int Y)? Door { get; set; }
        /// <summary>
        /// The side of the current room the character entered by; null in the first room.
        /// </summary>
        public char? CameFrom { get; set; }
        public RoomShown? Room { get; set; }
        public RoomExplorer? Explorer { get; set; }
        public int Claims { get; set; }
        public int Leaves { get; set; }
        /// <summary>
        /// 0 until a lever is pulled, so the first pull is never held back.
        /// </summary>
        public long LeverDueAtMs { get; set; }
        public Dictionary<(int X, int Y), int> Pressed { get; } = [];
        public Dictionary<((int X, int Y) Room, (int X, int Y) Door), int> Taken { get; } = [];
        public Dictionary<int, (int Pulls, long AtMs)> Levers { get; } = [];
        /// <summary>
        /// Pickup choices per drop id within this time-space, separate from the quest-wide
        /// `_spent`.
        /// </summary>
        public Dictionary<int, int> Spent { get; } = [];
    }
}
