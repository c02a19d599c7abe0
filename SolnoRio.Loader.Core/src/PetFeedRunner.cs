using System.Globalization;
using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Core;

/// <summary>
/// Feeds the active pet when it grows hungry. The hunger state arrives as a
/// status signal, the food is taken from the bags, and the premium kibble
/// is fed only after the pet has been selected.
/// </summary>
public sealed class PetFeedRunner
{
    /// <summary>
    /// Supplies the agent state, the character, the status signals and the actions for one session.
    /// </summary>
    private IPlatformServices platform;

    private AgentSession session;

    /// <summary>
    /// Tags every tick this runner returns.
    /// </summary>
    private const string Source = "petFood";

    /// <summary>The last signal sequence already considered.</summary>
    private long _seenSeq;

    /// <summary>The latest hunger state seen -- none until a signal arrives.</summary>
    private bool _hungry;

    /// <summary>
    /// Whether the hungry pet has been selected for the premium kibble --
    /// cleared when a later hunger arrives.
    /// </summary>
    private bool _selected = false;

    public PetFeedRunner(IPlatformServices platform, AgentSession session)
    {
        this.platform = platform;
        this.session = session;
    }

    /// <summary>
    /// Runs one planning pass, at most one action in flight.
    /// </summary>
    public async Task<BehaviourTick> TickAsync(CancellationToken cancellationToken)
    {
        AgentSnapshot state = await platform.GetAgentStateAsync(session, cancellationToken).ConfigureAwait(false);
        Identity identity = state.Identity.Value;
        MapPlace place = state.Map.Value;
        // The action context below needs both the identity and the map, so either one missing
        // means waiting.
        if (identity == null || place == null) {
            return new BehaviourTick(Source, "wait", "the character is not readable yet");
        }

        CharacterSnapshot character = await platform.GetAgentCharacterAsync(session, cancellationToken).ConfigureAwait(false);
        PetContent? pet = character.Pet.HasValue ? character.Pet.Value : null;
        // With no pet out, any hunger seen earlier is dropped, but _seenSeq is kept so old signals
        // are not read again.
        if (pet is null || !pet.Present) {
            _hungry = false;
            return new BehaviourTick(Source, "wait", "no pet out");
        }

        ReceiveSnapshot received;
        // A platform without status signals yields a wait and leaves the hunger state as it was.
        try {
            received = await platform.ReceiveAsync(session, "status", cancellationToken).ConfigureAwait(false);
        } catch (NotSupportedException) {
            return new BehaviourTick(Source, "wait", "the server signals are not readable here");
        }

        // Every signal not yet seen is considered, whatever its kind.
        foreach (EffectSignal signal in (received.Signals ?? Array.Empty<EffectSignal>()).Where(signal => signal.Seq > _seenSeq)) {
            // The lazy Where compares each Seq with _seenSeq as raised here, so within one batch a
            // signal below an earlier Seq is skipped.
            _seenSeq = Math.Max(_seenSeq, signal.Seq);
            if (PetFood.Hungry(signal, pet.Id)) {
                _hungry = true;
                // A fresh hunger needs a fresh selection before item 2663 is fed.
                _selected = false;
            }
        }

        if (!_hungry) {
            return new BehaviourTick(Source, "wait", "the pet is not hungry");
        }

        // A missing inventory counts as empty bags and ends in the no-food wait.
        IReadOnlyList<BagContent> bags = (character.Inventory.HasValue ? character.Inventory.Value : null) ?? Array.Empty<BagContent>();
        ItemEntry? item = PetFood.Pick(bags, out int bag);
        if (item == null) {
            // With no food, hunger returns only with a later hunger signal.
            _hungry = false;
            return new BehaviourTick(Source, "wait", "the pet is hungry but the bags hold no pet food");
        }

        ActionContext context = new ActionContext(identity.Id, place.Id, state.Epochs.Scene);
        // Item 2663 takes two passes: this one selects the pet, a later one feeds it.
        if (item.VNum != PetFood.PremiumVNum || _selected) {
            // Cleared before sending, so a use that fails is not retried until another hunger
            // signal.
            _hungry = false;
            AgentActResult fed = await platform.ActAsync(session, AgentActRequest.UseOnPet(context, bag, item.Slot, item.VNum), cancellationToken)
                .ConfigureAwait(false);
            return new BehaviourTick(Source, "act", string.Create(CultureInfo.InvariantCulture, $"the hungry pet gets item {item.VNum}"), fed.Sent, fed.Reason);
        }

        AgentActResult selected = await platform.ActAsync(session, AgentActRequest.Target(context, "npc", pet.Id), cancellationToken).ConfigureAwait(false);
        // The premium kibble is fed only while the pet is selected, so a selection that was not sent is tried again.
        _selected = selected.Sent;
        return new BehaviourTick(Source, "act", "the pet is selected for the premium kibble", selected.Sent, selected.Reason);
    }

    private bool Unseen(EffectSignal signal)
    {
        return signal.Seq > _seenSeq;
    }
}
