/*
 * Each tick reads the character and its bags, then sends at most one bag action: throwing away the
 * first leftover, else storing a mount, else moving a partner card into the specialist tab (type
 * 6). It returns a wait tick when the identity, map or inventory can't be read yet, or when
 * nothing is due. The planners get the Asked callback, so a slot acted on within
 * BagPurge.AskAgainMs is skipped until the bags catch up. Drops therefore always come before
 * mounts, and mounts before cards.
 */
using System.Globalization;

namespace SolnoRio.Loader.Core;

/// <summary>
/// Throws away leftovers, stores mounts and moves cards into their tab, one item at a time.
/// </summary>
public sealed class BagPurgeRunner
{
    private const string Source = "bagPurge";

    private readonly IPlatformServices _platform;
    private readonly AgentSession _session;
    private readonly Func<long> _clock;
    private readonly Func<int, bool>? _isPartnerCard;
    private readonly Func<int, bool>? _isMount;
    /// <summary>
    /// Keyed by (bag type, slot), holding the clock reading when an action on that slot was last
    /// sent; entries are overwritten, never removed.
    /// </summary>
    private readonly Dictionary<(int, int), long> _asked = [];

    public BagPurgeRunner(
        IPlatformServices platform,
        AgentSession session,
        Func<long>? clock = null,
        Func<int, bool>? isPartnerCard = null,
        Func<int, bool>? isMount = null)
    {
        _platform = platform;
        _session = session;
        // The default clock counts milliseconds, the same unit as BagPurge.AskAgainMs.
        _clock = clock ?? (() => Environment.TickCount64);
        _isPartnerCard = isPartnerCard;
        _isMount = isMount;
    }

    public async Task<BehaviourTick> TickAsync(CancellationToken cancellationToken)
    {
        AgentSnapshot state = await _platform.GetAgentStateAsync(_session, cancellationToken).ConfigureAwait(false);
        Identity? identity = state.Identity.Value;
        MapPlace? place = state.Map.Value;
        if (identity is null || place is null)
        {
            return new BehaviourTick(Source, "wait", "the character is not readable yet");
        }

        CharacterSnapshot character = await _platform.GetAgentCharacterAsync(_session, cancellationToken).ConfigureAwait(false);
        // A missing inventory and a null inventory both lead to waiting.
        if (!character.Inventory.HasValue || character.Inventory.Value is not { } bags)
        {
            return new BehaviourTick(Source, "wait", "the bags are not readable yet");
        }

        long now = _clock();
        ActionContext context = new(identity.Id, place.Id, state.Epochs.Scene);

        if (BagPurge.Next(bags, Asked, now) is (int bag, { } drop))
        {
            // A stack larger than the cap loses at most the cap per action; the remainder is
            // picked up again once the slot's wait expires.
            int amount = Math.Min(drop.Quantity, AgentActRequest.MaxExchangeAmount);
            // Recorded before the send, so the slot is skipped on later ticks even if the call
            // throws or the bags lag behind.
            _asked[(bag, drop.Slot)] = now;
            AgentActResult dropped = await _platform.ActAsync(
                _session,
                AgentActRequest.ItemDrop(context, bag, drop.Slot, drop.VNum, amount),
                cancellationToken).ConfigureAwait(false);
            LoaderLog.Info("bag.purge", new { _session.ProcessId, Map = place.Id, Bag = bag, drop.Slot, drop.VNum, Amount = amount, dropped.Sent, dropped.Reason });
            return new BehaviourTick(
                Source,
                "act",
                string.Create(CultureInfo.InvariantCulture, $"throw away {amount} of item {drop.VNum}"),
                dropped.Sent,
                dropped.Reason);
        }

        if (_isMount is not null &&
            MountStore.Next(bags, _isMount, Asked, now) is ({ } mount, int keep))
        {
            // Mounts are taken from the Main bag (type 1) and moved to the slot MountStore chose
            // in the mount bag.
            _asked[(1, mount.Slot)] = now;
            AgentActResult stored = await _platform.ActAsync(
                _session,
                AgentActRequest.BagMove(context, 1, mount.Slot, mount.VNum, CharacterSnapshot.MountBag, keep),
                cancellationToken).ConfigureAwait(false);

            LoaderLog.Info("bag.mount", new { _session.ProcessId, Map = place.Id, mount.Slot, mount.VNum, Keep = keep, stored.Sent, stored.Reason });
            return new BehaviourTick(
                Source,
                "act",
                string.Create(CultureInfo.InvariantCulture, $"store mount {mount.VNum} in the mount inventory"),
                stored.Sent,
                stored.Reason);
        }

        // Without a card predicate, cards are never moved; NextCard also yields null when the
        // specialist tab is full or not listed.
        if (_isPartnerCard is null ||
            BagPurge.NextCard(bags, _isPartnerCard, Asked, now) is not ({ } card, int to))
        {
            return new BehaviourTick(Source, "wait", "the bags are in order");
        }

        _asked[(0, card.Slot)] = now;
        AgentActResult moved = await _platform.ActAsync(
            _session,
            AgentActRequest.BagMove(context, 0, card.Slot, card.VNum, 6, to),
            cancellationToken).ConfigureAwait(false);

        LoaderLog.Info("bag.card", new { _session.ProcessId, Map = place.Id, card.Slot, card.VNum, To = to, moved.Sent, moved.Reason });
        return new BehaviourTick(
            Source,
            "act",
            string.Create(CultureInfo.InvariantCulture, $"move card {card.VNum} to the specialist tab"),
            moved.Sent,
            moved.Reason);
    }

    /// <summary>
    /// A slot missing from the dictionary returns null, which BagPurge.Waiting treats as not
    /// waiting.
    /// </summary>
    private long? Asked(int bag, int slot)
    {
        return _asked.TryGetValue((bag, slot), out long at) ? at : null;
    }
}
