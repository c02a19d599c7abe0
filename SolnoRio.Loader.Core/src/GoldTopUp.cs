/*
 * Moves gold, or an item stack with optional gold, from one controlled character to another
 * through a game trade window, driving both sides through the platform services. RunAsync checks
 * both characters' status reads and records the sequence numbers each side had before starting. It
 * then sends the request, the answer, the offers and the confirmations in a fixed order, polling
 * the watching side with WaitAsync after each step. The shared Awaited map holds which giver each
 * receiver id expects while a run is in progress, and Awaits reads it. If the close is not seen,
 * CancelAsync tries to cancel any window left on either side.
 */
namespace SolnoRio.Loader.Core;

using System.Collections.Concurrent;
using System.Globalization;

/// <summary>
/// Moves another character's gold onto this character through one trade window.
/// The giver sends the request and the receiver accepts it. Both sides then offer and
/// both confirm. The transfer counts as done once the receiver's window has closed
/// and its gold record has moved. If the window is left open, both sides cancel it.
/// </summary>
public static class GoldTopUp
{
    /// <summary>How often a step's own wire is asked about while it waits.</summary>
    public static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(100);

    /// <summary>How many polls to give each step before calling it lost.</summary>
    public const int Looks = 100;

    /// <summary>
    /// The gold kept on top of the amount asked for, so a character is never taken down
    /// to nothing.
    /// </summary>
    public const long Reserve = 50_000;

    /// <summary>The giver's name each receiver id is currently waiting on.</summary>
    static readonly ConcurrentDictionary<int, string> Awaited = new ConcurrentDictionary<int, string>();

    public const string NotEnoughGold = "not enough gold";

    /// <summary>
    /// Whether a dialog is an exchange request from one of the givers this client is
    /// currently waiting on.
    /// </summary>
    public static bool Awaits(DialogShown? dialog)
        => dialog is not null
            && dialog.Topic == "req_exc"
            && dialog.Argument == "2"
            && dialog.HasDeny
            && Awaited.Values.Any(name => name.Length > 0 && dialog.Names(name));

    /// <summary>How much gold is missing to buy <paramref name="wanted"/> items at <paramref name="maxPrice"/>.</summary>
    public static long Missing(int wanted, long maxPrice, GoldShown? gold)
        => Math.Max(0, wanted * maxPrice - (gold?.Gold ?? 0));

    /// <summary>The best donor for <paramref name="amount"/>, or none.</summary>
    public static GoldDonor? Pick(IEnumerable<GoldDonor> donors, long amount)
        => Candidates(donors, amount) is [var first, ..] ? first : null;

    /// <summary>
    /// The donors that see the receiver, are seen by it and hold the amount and the
    /// reserve, the richest first.
    /// </summary>
    public static IReadOnlyList<GoldDonor> Candidates(IEnumerable<GoldDonor> donors, long amount)
    {
        ArgumentNullException.ThrowIfNull(donors);
        // Keeps only donors whose gold covers the amount plus Reserve, richest first. For an
        // amount of 200,000, a donor needs at least 250,000, so one holding 249,999 is dropped.
        // Pick takes the first entry, or null when the list is empty.
        return [.. donors
            .Where(donor => donor.SeesReceiver && donor.SeenByReceiver && donor.Gold >= amount + Reserve)
            .OrderByDescending(donor => donor.Gold)];
    }

    /// <summary>
    /// Runs one exchange from <paramref name="giver"/> to <paramref name="receiver"/>.
    /// Returns null when the gold arrived, or the reason it did not.
    /// </summary>
    public static async Task<string?> RunAsync(
        IPlatformServices platform,
        TradeSide giver,
        TradeSide receiver,
        long amount,
        Func<TimeSpan, CancellationToken, Task> delay,
        CancellationToken cancellationToken,
        TradeItem? item = null)
    {
        ArgumentNullException.ThrowIfNull(platform);
        ArgumentNullException.ThrowIfNull(giver);
        ArgumentNullException.ThrowIfNull(receiver);
        ArgumentNullException.ThrowIfNull(delay);

        // Negative amounts and amounts above 100,000,000 are rejected. Zero gold is accepted only
        // when an item is being sent, which makes an item-only trade.
        if (amount < 0 || amount > 100_000_000 || (amount == 0 && item is null))
            return string.Create(CultureInfo.InvariantCulture, $"{amount} gold is not an amount to send");
        // An item must come from bag 1 or 2 and hold between 1 and 999 pieces.
        if (item is not null && (item.Bag is < 1 or > 2 || item.Amount is < 1 or > 999))
            return "the item is not a stack to send";

        // Start time in ticks, used only for the ms field of every log entry.
        long started = Environment.TickCount64;
        string topic = item is null ? "gold.topup." : "item.topup.";
        // Each side gets its own context, built from its identity, map and scene epoch. The
        // giver's context goes with giver actions and the receiving context with receiver actions;
        // null means identity or map is not known yet.
        ActionContext? context = await ContextAsync(platform, giver.Session, cancellationToken).ConfigureAwait(false);
        if (context is null)
            return "a character is not readable yet";
        ActionContext? receiving = await ContextAsync(platform, receiver.Session, cancellationToken).ConfigureAwait(false);
        if (receiving is null)
            return "a character is not readable yet";

        var giverRead = await platform.ReceiveAsync(giver.Session, "status", cancellationToken).ConfigureAwait(false);
        var receiverRead = await platform.ReceiveAsync(receiver.Session, "status", cancellationToken).ConfigureAwait(false);
        // Both status reads must report that messages are being watched, or no later wait could
        // ever succeed.
        if (!giverRead.On || !receiverRead.On)
            return "the game's messages of a character are not watched";
        var gold = giverRead.Gold;
        // The reserve check applies only when gold is sent. Sending 100,000 needs at least 150,000
        // on the giver, while an item-only trade skips the check.
        if (amount > 0 && (gold is null || gold.Gold < amount + Reserve))
            return string.Create(CultureInfo.InvariantCulture, $"the giver does not hold {amount} gold and its own reserve");

        // The giver's window is tried first and the receiver's after it. An open window on either
        // side stops the run before anything is sent.
        ExchangeShown? window = giverRead.Exchange;
        if (window?.Open is not true)
            window = receiverRead.Exchange;
        if (window?.Open is true)
            return "an exchange window is already open";

        // Baseline sequence numbers are read before any action, so later waits accept only a
        // window, dialog or gold record newer than these. A missing record counts as 0, so any
        // positive sequence seen later is new.
        var giverWindow = giverRead.Exchange?.Seq ?? 0;
        var receiverWindow = receiverRead.Exchange?.Seq ?? 0;
        var question = receiverRead.Dialog?.Sequence ?? 0u;
        var receiverGoldSeq = receiverRead.Gold?.Seq ?? 0;
        // Prefixes each step with the topic, so "start" is logged as "gold.topup.start" or
        // "item.topup.start".
        void Log(string step, object? more = null)
            => LoaderLog.Info(topic + step, new
            {
                giver = giver.Session.ProcessId,
                receiver = receiver.Session.ProcessId,
                amount,
                item = item?.VNum,
                itemAmount = item?.Amount,
                ms = Environment.TickCount64 - started,
                more
            });
        Log("start", new { giverGold = gold?.Gold, receiverGold = receiverRead.Gold?.Gold });

        // Registered before the request is sent, so Awaits on the receiver's side can already
        // match the incoming dialog. The indexer replaces any giver another run stored for the
        // same receiver.
        Awaited[receiver.Id] = giver.Name;
        // Stays false on every early return and on exceptions, which tells the finally block to
        // cancel.
        bool closed = false;
        try
        {
            AgentActResult request = await platform.ActAsync(giver.Session, AgentActRequest.ExchangeRequest(context, receiver.Id), cancellationToken).ConfigureAwait(false);
            Log("request", new { request.Sent, request.Reason });
            if (!request.Sent)
                return $"the exchange request was refused: {request.Reason}";

            // The receiver must see a dialog newer than the baseline that can be answered, passes
            // Awaits and names this giver.
            ReceiveSnapshot? ask = await WaitAsync(
                platform,
                receiver.Session,
                seen => seen.Dialog is { } shown
                    && shown.Sequence > question
                    && shown.Answerable
                    && Awaits(shown)
                    && shown.Names(giver.Name),
                delay,
                cancellationToken).ConfigureAwait(false);
            if (ask?.Dialog is not { } offer)
                return "the receiver was not asked";

            // Accepts by answering with the sequence of the exact dialog that was matched.
            AgentActResult accept = await platform.ActAsync(receiver.Session, AgentActRequest.DialogAnswer(receiving, true, offer.Sequence), cancellationToken).ConfigureAwait(false);
            Log("accept", new { accept.Sent, accept.Reason, dialog = offer.Sequence });
            if (!accept.Sent)
                return $"the receiver's answer was refused: {accept.Reason}";

            // Both sides must show an open window with a sequence newer than their baseline and
            // each other as partner. The giver is polled only after the receiver's window has
            // appeared.
            ReceiveSnapshot? opened = await WaitAsync(
                platform,
                receiver.Session,
                seen => seen.Exchange is { Open: true } shown
                    && shown.Seq > receiverWindow
                    && shown.PartnerId == giver.Id,
                delay,
                cancellationToken).ConfigureAwait(false);
            ReceiveSnapshot? back = opened is null
                ? null
                : await WaitAsync(
                    platform,
                    giver.Session,
                    seen => seen.Exchange is { Open: true } shown
                        && shown.Seq > giverWindow
                        && shown.PartnerId == receiver.Id,
                    delay,
                    cancellationToken).ConfigureAwait(false);
            // Only back is checked, because it is null whenever opened was null.
            if (back?.Exchange is not { Open: true })
                return "the exchange window did not open";
            Log("opened");

            // The receiver offers zero first. The giver then waits for that side to show zero gold
            // and zero bank before it makes its own offer.
            AgentActResult receiverOffer = await platform.ActAsync(receiver.Session, AgentActRequest.ExchangeOffer(receiving, giver.Id, 0), cancellationToken).ConfigureAwait(false);
            Log("receiver.offer", new { receiverOffer.Sent, receiverOffer.Reason });
            if (!receiverOffer.Sent)
                return $"the receiver's offer was refused: {receiverOffer.Reason}";

            ReceiveSnapshot? givenInto = await WaitAsync(
                platform,
                giver.Session,
                seen => seen.Exchange is { Open: true } shown
                    && shown.PartnerGold == 0
                    && shown.PartnerBank == 0
                    && shown.PartnerId == receiver.Id,
                delay,
                cancellationToken).ConfigureAwait(false);
            if (givenInto is null)
                return "the giver did not see the receiver's side";

            // The item form adds bag, slot, item number and count, and its gold amount may be
            // zero.
            AgentActRequest givenRequest = item is null
                ? AgentActRequest.ExchangeOffer(context, receiver.Id, amount)
                : AgentActRequest.ExchangeOffer(context, receiver.Id, amount, item.Bag, item.Slot, item.VNum, item.Amount);
            AgentActResult givenOffer = await platform.ActAsync(giver.Session, givenRequest, cancellationToken).ConfigureAwait(false);
            Log("giver.offer", new { givenOffer.Sent, givenOffer.Reason });
            if (!givenOffer.Sent)
                return $"the giver's offer was refused: {givenOffer.Reason}";

            // The receiver must see exactly the gold amount, zero bank and, when an item is sent,
            // that item number in the partner's offer before anyone confirms.
            ReceiveSnapshot? offered = await WaitAsync(
                platform,
                receiver.Session,
                seen => seen.Exchange is { Open: true } shown
                    && shown.PartnerBank == 0
                    && shown.PartnerId == giver.Id
                    && shown.PartnerGold == amount
                    && (item is null || shown.PartnerOffers(item.VNum)),
                delay,
                cancellationToken).ConfigureAwait(false);
            if (offered is null)
                return item is null
                    ? "the receiver did not see the gold offered"
                    : "the receiver did not see the item offered";
            // Records what the receiver actually saw in the partner's items, for tracing item
            // trades.
            if (item is not null)
                Log("seen", new { items = offered.Exchange?.PartnerItems?.Select(shown => new
                {
                    item = shown.VNum,
                    count = shown.Amount
                }) });

            // The giver confirms first with 0, then the receiver confirms with the amount.
            AgentActResult validated = await platform.ActAsync(giver.Session, AgentActRequest.ExchangeConfirm(context, receiver.Id, 0), cancellationToken).ConfigureAwait(false);
            Log("giver.confirm", new { validated.Sent, validated.Reason });
            if (!validated.Sent)
                return $"the giver's validation was refused: {validated.Reason}";

            AgentActResult answer = await platform.ActAsync(receiver.Session, AgentActRequest.ExchangeConfirm(receiving, giver.Id, amount), cancellationToken).ConfigureAwait(false);
            Log("receiver.confirm", new { answer.Sent, answer.Reason });
            if (!answer.Sent)
                return $"the receiver's validation was refused: {answer.Reason}";

            // Success needs a closed window with Closed equal to 1 and this giver as partner. When
            // gold was sent, it also needs a receiver gold record newer than the baseline; with
            // zero gold that check is skipped.
            ReceiveSnapshot? carried = await WaitAsync(
                platform,
                receiver.Session,
                seen => seen.Exchange is { Open: false, Closed: 1 } shown
                    && shown.PartnerId == giver.Id
                    && (amount == 0 || seen.Gold?.Seq > receiverGoldSeq),
                delay,
                cancellationToken).ConfigureAwait(false);
            closed = carried is not null;
            Log("closed", new { closed, gold = carried?.Gold?.Gold });
            return closed
                ? null
                : item is null
                    ? "the server did not close the exchange with the gold"
                    : "the server did not close the exchange";
        }
        finally
        {
            // The key and value form removes the entry only if it still names this giver. An entry
            // another run wrote for the same receiver is left in place.
            Awaited.TryRemove(new KeyValuePair<int, string>(receiver.Id, giver.Name));
            if (!closed)
            {
                // The giver cancels only a window with this receiver, while the receiver passes no
                // partner and cancels whatever window it has open.
                await CancelAsync(platform, giver.Session, context, receiver.Id, Log).ConfigureAwait(false);
                await CancelAsync(platform, receiver.Session, receiving, null, Log).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Cancel a window still open from this side, so a handoff failing here never
    /// leaves one behind. Nothing to cancel is not an error.
    /// </summary>
    static async Task CancelAsync(
        IPlatformServices platform,
        AgentSession session,
        ActionContext context,
        int? partnerId,
        Action<string, object?> log)
    {
        try
        {
            // Uses CancellationToken.None so the cleanup still runs after the caller's token has
            // been cancelled.
            ReceiveSnapshot status = await platform.ReceiveAsync(session, "status", CancellationToken.None).ConfigureAwait(false);
            ExchangeShown? open = status.Exchange;
            // Returns without acting when no window is open, or when one is open with a different
            // partner than the one asked for.
            if (open is not { Open: true } || (partnerId is { } wanted && open.PartnerId != wanted))
                return;
            AgentActResult cancel = await platform.ActAsync(
                    session,
                    AgentActRequest.ExchangeCancel(context, open.PartnerId),
                    CancellationToken.None)
                .ConfigureAwait(false);
            log("cancel", new { session.ProcessId, cancel.Sent, cancel.Reason });
        }
        catch (Exception failure)
            when (failure is IOException or InvalidDataException or InvalidOperationException or TimeoutException)
        {
            // These exception types are logged and swallowed, so a failure on the giver's side
            // does not stop the receiver's cancel. Any other exception propagates.
            log("cancel", new { session.ProcessId, failure.Message });
        }
    }

    static async Task<ActionContext?> ContextAsync(IPlatformServices platform, AgentSession session, CancellationToken cancellationToken)
    {
        AgentSnapshot state = await platform.GetAgentStateAsync(session, cancellationToken).ConfigureAwait(false);
        Identity? identity = state.Identity.Value;
        MapPlace? place = state.Map.Value;
        // Null whenever identity or map has not been read yet, and RunAsync reports that as a
        // character not yet readable.
        return identity is null || place is null ? null : new ActionContext(identity.Id, place.Id, state.Epochs.Scene);
    }

    static async Task<ReceiveSnapshot?> WaitAsync(
        IPlatformServices platform,
        AgentSession session,
        Func<ReceiveSnapshot, bool> done,
        Func<TimeSpan, CancellationToken, Task> delay,
        CancellationToken cancellationToken)
    {
        // With Looks at 100 and Poll at 100 ms, each wait lasts about ten seconds plus read time.
        // The delay is passed in by the caller.
        for (int look = 0; look < Looks; look++)
        {
            ReceiveSnapshot seen = await platform.ReceiveAsync(session, "status", cancellationToken).ConfigureAwait(false);
            if (done(seen))
                return seen;
            await delay(Poll, cancellationToken).ConfigureAwait(false);
        }

        // Null means the condition never held within the poll budget, and each caller turns this
        // into its own failure reason.
        return null;
    }
}
