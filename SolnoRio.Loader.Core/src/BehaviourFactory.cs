namespace SolnoRio.Loader.Core;

/// <summary>
/// Builds one account's <see cref="BehaviourLoop"/> from its <see cref="RunCommand"/>: the fight's
/// helpers (auto-use, rest, pet support, pet food) rank as <see cref="BehaviourRank.Fight"/>, the
/// walk to the group as <see cref="BehaviourRank.Rejoin"/>, the bag tidy-up as
/// <see cref="BehaviourRank.Mode"/>; a party's member, or a run that walks to the group, notes its
/// place in the group book before all of them. Without <see cref="RunCommand.ConfirmSend"/>
/// every act comes back refused as <see cref="NotConfirmed"/> and nothing reaches the game.
/// </summary>
public static class BehaviourFactory
{
    public const string NotConfirmed = "not_confirmed";

    public static BehaviourLoop Create(IPlatformServices platform, AgentSession session, RunCommand command,
        Func<long> clock, int? leaderId, QuestInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(platform);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(inputs);
        var sending = command.ConfirmSend ? platform : new Unconfirmed(platform);
        var steps = new List<(BehaviourRank, BehaviourStep)>();
        var book = inputs.Groups ?? new GroupBook();
        var portals = inputs.Portals ?? new PortalGraph();
        var learned = inputs.Learned ?? (_ => { });
        if (command.Group || leaderId is not null)
            steps.Add((BehaviourRank.Fight, NoteStep(platform, session, book, portals, learned, clock, leaderId)));
        if (command.AutoUse.Count > 0)
            steps.Add((BehaviourRank.Fight, AutoUseStep(sending, session, new AutoUse(command.AutoUse), clock)));
        // The run fights nobody itself, so the rest asks the status who hits the character.
        if (command.Rest is { } rest)
            steps.Add((BehaviourRank.Fight, new RestRunner(sending, session, new RestOptions { HpBelow = rest.HpBelow, MpBelow = rest.MpBelow }, clock)
                { Fighting = () => false }.TickAsync));
        if (command.PetSupport)
            steps.Add((BehaviourRank.Fight, PetSupportStep(sending, session, inputs, clock)));
        if (command.Resistance)
            steps.Add((BehaviourRank.Fight, ResistanceStep(sending, session, inputs, clock)));
        if (command.PetFood)
            steps.Add((BehaviourRank.Fight, new PetFeedRunner(sending, session).TickAsync));
        if (command.Group)
            steps.Add((BehaviourRank.Rejoin, GroupStep(sending, session, book, portals, learned, clock)));
        if (command.Bags)
            steps.Add((BehaviourRank.Mode, new BagPurgeRunner(sending, session, clock).TickAsync));
        return new BehaviourLoop(steps);
    }

    /// <summary>Uses the item of the first rule needed, and starts its cooldown once the use was sent.</summary>
    private static BehaviourStep AutoUseStep(IPlatformServices platform, AgentSession session, AutoUse autoUse, Func<long> clock)
        => async cancellationToken =>
        {
            var state = await platform.GetAgentStateAsync(session, cancellationToken).ConfigureAwait(false);
            var character = await platform.GetAgentCharacterAsync(session, cancellationToken).ConfigureAwait(false);
            if (Context(state) is not { } context || character.Inventory.Value is not { } bags)
                return new BehaviourTick("autoUse", "wait", "the character is not readable yet");
            var now = clock();
            var decision = autoUse.Decide(state.Hp, state.Mp, bags, context, now, character.Effects.Value, character.Effects.AgeMs);
            var tick = await SendAsync(platform, session, "autoUse", decision.Decision, cancellationToken).ConfigureAwait(false);
            if (tick.Sent == true) autoUse.Used(decision.Rule, now);
            return tick;
        };

    /// <summary>
    /// Orders the pet into the hunt's fight, and the partner when the pet has nothing to do; the
    /// server's partner signals are folded into the memory first.
    /// </summary>
    private static BehaviourStep PetSupportStep(IPlatformServices platform, AgentSession session, QuestInputs inputs, Func<long> clock)
    {
        var options = new PetSupportOptions(Skills: MateSkills.From(inputs.Names)).Checked();
        var hunt = new HuntOptions();
        var memory = new PetMemory();
        return async cancellationToken =>
        {
            var state = await platform.GetAgentStateAsync(session, cancellationToken).ConfigureAwait(false);
            var character = await platform.GetAgentCharacterAsync(session, cancellationToken).ConfigureAwait(false);
            var scene = await platform.GetAgentSceneAsync(session, cancellationToken).ConfigureAwait(false);
            if (Context(state) is not { } context || state.Position.Value is not { } self
                || character.Pet.Value is not { } pet || scene.Scene.Value is not { } around)
                return new BehaviourTick("petSupport", "wait", "the character, its pet or the scene is not readable yet");
            try
            {
                var status = await platform.ReceiveAsync(session, "status", cancellationToken).ConfigureAwait(false);
                memory.Observe(status.Signals ?? [], pet.Id);
            }
            catch (NotSupportedException)
            {
                // Without status signals the partner's skills stay unknown; the orders go on.
            }
            var now = clock();
            var decision = PetSupport.Decide(options, hunt, around, pet, context, self, memory, now);
            if (decision.Kind != EngineKind.Act)
                decision = PetSupport.DecidePartner(options, hunt, around, context, self, memory, now, pet.Partner);
            return await SendAsync(platform, session, "petSupport", decision, cancellationToken).ConfigureAwait(false);
        };
    }

    /// <summary>
    /// Notes the character in the group book on every turn, before anything can keep the turn
    /// (leading the bot's group when it is the run's leader, leading its game group when it is first
    /// in the group's order), so the others know where it stands, and the portals its map shows in the graph.
    /// </summary>
    private static BehaviourStep NoteStep(IPlatformServices platform, AgentSession session, GroupBook book, PortalGraph portals,
        Action<string> learned, Func<long> clock, int? leaderId)
        => async cancellationToken =>
        {
            var state = await platform.GetAgentStateAsync(session, cancellationToken).ConfigureAwait(false);
            var character = await platform.GetAgentCharacterAsync(session, cancellationToken).ConfigureAwait(false);
            var scene = await platform.GetAgentSceneAsync(session, cancellationToken).ConfigureAwait(false);
            if (state.Identity.Value is { } self && state.Map.Value is { } map && state.Position.Value is { } at)
            {
                if (portals.Seen(map.Id, scene.Scene.Value?.Portals ?? []))
                    learned(state.BuildSha256);
                var group = character.Group.Value;
                book.Note(self.Id, new GroupPlace(map.Id, at.X, at.Y, null, false), group?.GroupId ?? 0,
                    group?.Members.MinBy(member => member.Position)?.Id == self.Id, self.Id == leaderId, clock());
            }
            return new BehaviourTick("group", "wait", "noted in the group book");
        };

    /// <summary>Walks the character to the group the book says it belongs with.</summary>
    private static BehaviourStep GroupStep(IPlatformServices platform, AgentSession session, GroupBook book, PortalGraph portals,
        Action<string> learned, Func<long> clock)
        => new GroupJoinRunner(platform, session, book, _ => portals, learned, clock).TickAsync;

    /// <summary>Wears the pair that resists the fight around the character, and the usual pair again once it is over.</summary>
    private static BehaviourStep ResistanceStep(IPlatformServices platform, AgentSession session, QuestInputs inputs, Func<long> clock)
    {
        var memory = new ResistanceMemory();
        return async cancellationToken =>
        {
            var state = await platform.GetAgentStateAsync(session, cancellationToken).ConfigureAwait(false);
            var character = await platform.GetAgentCharacterAsync(session, cancellationToken).ConfigureAwait(false);
            var scene = await platform.GetAgentSceneAsync(session, cancellationToken).ConfigureAwait(false);
            if (Context(state) is not { } context || state.Position.Value is not { } self
                || character.Inventory.Value is not { } bags || scene.Scene.Value is not { } around)
                return new BehaviourTick("resistance", "wait", "the character or the scene is not readable yet");
            var decision = ResistanceSwitch.Decide(new ResistanceSwitchOptions(SwitchInFight: false, Restore: true), inputs.Names, bags,
                ResistanceSwitch.ElementOfFight(inputs.Names, around.Monsters, self), context, memory, clock());
            return await SendAsync(platform, session, "resistance", decision, cancellationToken).ConfigureAwait(false);
        };
    }

    private static ActionContext? Context(AgentSnapshot state)
        => state.Identity.Value is { } identity && state.Map.Value is { } map
            ? new ActionContext(identity.Id, map.Id, state.Epochs.Scene) : null;

    /// <summary>Sends an engine's act and says how it went; a wait or a stop passes as it is.</summary>
    private static async Task<BehaviourTick> SendAsync(IPlatformServices platform, AgentSession session, string source,
        EngineDecision decision, CancellationToken cancellationToken)
    {
        if (decision.Kind != EngineKind.Act)
            return new BehaviourTick(source, decision.Kind == EngineKind.Stop ? "stop" : "wait", decision.Reason);
        var result = await platform.ActAsync(session, decision.Request!, cancellationToken).ConfigureAwait(false);
        return new BehaviourTick(source, "act", decision.Reason, result.Sent, result.Reason);
    }

    /// <summary>The platform of a run without <c>--confirm-send</c>: it reads, and refuses every act.</summary>
    private sealed class Unconfirmed(IPlatformServices platform) : IPlatformServices
    {
        public string PlatformName => platform.PlatformName;

        public bool AgentImageMapped(int processId) => platform.AgentImageMapped(processId);

        public string? AgentUnloadStep(int processId) => platform.AgentUnloadStep(processId);

        public Task<AgentSnapshot> GetAgentStateAsync(AgentSession session, CancellationToken cancellationToken)
            => platform.GetAgentStateAsync(session, cancellationToken);

        public Task<CharacterSnapshot> GetAgentCharacterAsync(AgentSession session, CancellationToken cancellationToken)
            => platform.GetAgentCharacterAsync(session, cancellationToken);

        public Task<SceneSnapshot> GetAgentSceneAsync(AgentSession session, CancellationToken cancellationToken)
            => platform.GetAgentSceneAsync(session, cancellationToken);

        public Task<ReceiveSnapshot> ReceiveAsync(AgentSession session, string topic, CancellationToken cancellationToken)
            => platform.ReceiveAsync(session, topic, cancellationToken);

        public Task<MapGrid?> GetMapGridAsync(AgentSession session, int map, CancellationToken cancellationToken)
            => platform.GetMapGridAsync(session, map, cancellationToken);

        public Task<AgentActResult> ActAsync(AgentSession session, AgentActRequest request, CancellationToken cancellationToken)
            => Task.FromResult(new AgentActResult(false, NotConfirmed));
    }
}
