using System.Threading.Tasks;

namespace SolnoRio.Loader.Core;

/// <summary>
/// What the runner did: the steps the agent accepted, in order, and why it left the plan or
/// stopped there with a Reason the log and the hotkey alert both print.
/// </summary>
public sealed record PlanRun(IReadOnlyList<PlanStep> Sent, PlanStep? Stopped, string? Reason)
{
    /// <summary>True when every step was accepted and the plan ran out.</summary>
    public bool Completed => Stopped is null;
}

/// <summary>
/// Sends an accepted <see cref="ActionPlan"/> one agent action at a time, waiting between steps
/// for the game to settle into what the previous step asked.
///
/// A NOSTALE action names an entity by its id, on screen now. By the time a later step runs, the
/// conversation and the map that answered the first have replaced its targets, so each step
/// travels with the scene it was read against and the agent refuses the ones that have changed.
/// The runner then leaves the plan and says why: the player glancing at the game mid-plan is what
/// makes that happen, and the hotkey is the only way to stop the walk it started for them. It also
/// stops when the player's latest press stops being the macro key, and it names what it sent so
/// the force-stop has something to undo.
/// </summary>
public static class PlanRunner
{
    /// <summary>How often a step the agent answered "not caught up" with is asked again.</summary>
    public const int CatchUpPollMs = 20;

    /// <summary>How long such an answer is forgiven before the plan reports the refusal.</summary>
    // The server answers a packet the loader has sent within its own polling interval (about
    // 20 ms). This only gives up when a step truly does not apply, so the runner never sits on a
    // refused request for long.
    public const int CatchUpWithinMs = 3000;

    /// <summary>Granularity of the wait between two moves, and of the check for a newer press.</summary>
    public const int WantedPollMs = 250;

    /// <summary>Why a force-stop ends a run.</summary>
    public const string NoLongerWanted = "another choice was made";

    /// <summary>How often the bot's report about fishing is read while a plan waits for the cast to end.</summary>
    public const int ServerWaitPollMs = 20;

    /// <summary>How close to an expected answer counts as the one a step was waiting for.</summary>
    public const int ServerEarlyEndMs = 1000;

    /// <summary>How long after a fire is logged the server is held to have answered it.</summary>
    // Past this the announcement lies and the recorded wait stands.
    public const int ServerAnswerLimitMs = 500;

    /// <summary>The longest a fish is waited out after the strike is announced.</summary>
    public const int AnnouncedWaitLimitMs = 12500;

    /// <summary>
    /// Only these refusals are asked again, since the game may simply not have caught up yet; any
    /// other reason ends the run at once.
    /// </summary>
    private static readonly HashSet<string> NotCaughtUp = new HashSet<string>
        { "unknown_target", "wrong_state", "rate_limited" };

    /// <summary>
    /// A null stillWanted counts as always wanted. A stepOver that returns true cuts the current
    /// step's pause short. Cancellation is not caught here, so it surfaces from delay or ActAsync.
    /// </summary>
    public static async Task<PlanRun> RunAsync(
        IPlatformServices platform,
        AgentSession session,
        ActionContext context,
        ActionPlan plan,
        Func<TimeSpan, CancellationToken, Task> delay,
        CancellationToken cancellationToken,
        Func<bool>? stillWanted = null,
        Func<PlanStep, CancellationToken, Task<bool>>? stepOver = null)
    {
        ArgumentNullException.ThrowIfNull(platform);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(delay);

        var sent = new List<PlanStep>();

        // Only a plan that waits is asked: the macro fires on every rest tick and almost always has
        // no cast to sit out.
        var before = plan.Steps.Any(step => step.StartsServerWait)
            ? (await ServerWaitAsync(platform, session, cancellationToken).ConfigureAwait(false)).Wait?.Seq ?? 0
            : 0L;

        // Zero means no step in this run has started a server wait, so ServerWaitOverAsync gets no
        // sequence number to compare against.
        var startedAt = 0L;

        foreach (var step in plan.Steps)
        {
            // Checked before anything is sent, so Stopped is a step that never reached the agent.
            if (stillWanted?.Invoke() == false)
            {
                return new PlanRun(sent, step, NoLongerWanted);
            }

            if (step.AfterServerWait)
            {
                await ServerWaitOverAsync(platform, session, startedAt > 0 ? before : null, startedAt, delay, stillWanted, cancellationToken).ConfigureAwait(false);

                if (stillWanted?.Invoke() == false)
                {
                    return new PlanRun(sent, step, NoLongerWanted);
                }
            }

            // A later wait counts from the report its own cast follows, not from the first one's.
            if (step.StartsServerWait && startedAt > 0)
            {
                before = (await ServerWaitAsync(platform, session, cancellationToken).ConfigureAwait(false)).Wait?.Seq ?? before;
            }

            var result = await platform.ActAsync(session, step.ToRequest(context), cancellationToken).ConfigureAwait(false);
            var askedAt = Environment.TickCount64;
            var waited = 0;

            // Nothing is retried while sent is empty, so a refusal of the first step is reported
            // straight away. The loop ends on whichever is larger, the summed polls or the clock.
            // A delay that returns instantly still gives up after 150 tries (3000 / 20).
            while (!result.Sent && sent.Count > 0 && result.Reason is { } reason
                                                  && NotCaughtUp.Contains(reason)
                                                  && Math.Max(waited, Environment.TickCount64 - askedAt) < CatchUpWithinMs)
            {
                await delay(TimeSpan.FromMilliseconds(CatchUpPollMs), cancellationToken).ConfigureAwait(false);
                result = await platform.ActAsync(session, step.ToRequest(context), cancellationToken).ConfigureAwait(false);
                waited += CatchUpPollMs;
            }

            if (!result.Sent)
            {
                // Falls back to "refused" when the agent gives no reason.
                return new PlanRun(sent, step, result.Reason ?? "refused");
            }

            sent.Add(step);

            if (step.StartsServerWait)
            {
                startedAt = Environment.TickCount64;

                // Its result is not checked: if no answer arrives within ServerAnswerLimitMs, the
                // plan goes on regardless.
                await ServerAnsweredAsync(platform, session, before, delay, cancellationToken).ConfigureAwait(false);
            }

            waited = step.WaitMs;

            while (waited > 0 && (stillWanted?.Invoke() ?? true))
            {
                // The pause is cut into slices of at most 250 ms so a newer press is noticed. A
                // WaitMs of 600 sleeps 250, 250, then 100.
                await delay(TimeSpan.FromMilliseconds(Math.Min(waited, WantedPollMs)), cancellationToken).ConfigureAwait(false);

                // If stillWanted turns false, this loop just stops; the check at the top of the
                // next step returns NoLongerWanted.
                if (stepOver is not null && await stepOver(step, cancellationToken).ConfigureAwait(false))
                {
                    break;
                }

                waited -= WantedPollMs;
            }
        }

        return new PlanRun(sent, null, null);
    }

    /// <summary>Holds the fish until the catch is announced and the bar has run out.</summary>
    private static async Task ServerWaitOverAsync(IPlatformServices platform, AgentSession session, long? after, long startedAt, Func<TimeSpan, CancellationToken, Task> delay, Func<bool>? stillWanted, CancellationToken cancellationToken)
    {
        // The budget is 10500 ms, minus the time since this run's cast. A cast 4000 ms ago leaves
        // 6500.
        var left = 10 * 1000 + 500 - (after is null ? 0 : Environment.TickCount64 - startedAt);
        var announced = false;

        while (left > 0 && (stillWanted?.Invoke() ?? true))
        {
            var polled = Environment.TickCount64;
            var (answered, now) = await ServerWaitAsync(platform, session, cancellationToken).ConfigureAwait(false);

            // A fire queued while the cast was still resolving reports seconds 0; only its own
            // sequence number can tell it from the cast it came from.
            var fired = after is null
                ? !(answered && now is { Seconds: not 0 }) || now.AgeMs >= now.Seconds * 1000L + 500
                : now is { Seconds: 0 } && now.Seq > after;

            // With no sequence number, this also fires when the status cannot be read, or when the
            // report's age has passed its seconds plus 500 ms.
            if (fired)
            {
                LoaderLog.Info("plan.server-wait", new
                {
                    session.ProcessId,
                    Answered = answered,
                    announced = now is not null,
                    now?.AgeMs,
                    Waited = after is null ? (long?)null : Environment.TickCount64 - startedAt
                });

                return;
            }

            // Granted at most once per wait: a newer report that still has seconds left buys 2000
            // ms more.
            if (!announced && after is { } began && now is { Seconds: > 0 } && now.Seq > began)
            {
                announced = true;
                left += 2000;
            }

            // The end arrives with the report that follows the client's own answer: only polled
            // close, where the pending play window stops sharing time with the login it rides on.
            var remaining = now is { Seconds: > 0 } ? now.Seconds * 1000L - now.AgeMs : 0;
            // For example, Seconds 5 and AgeMs 3200 leave 1800 ms, so polling is coarse until the
            // last second.
            var pause = remaining > 1000 ? WantedPollMs : ServerWaitPollMs;

            await delay(TimeSpan.FromMilliseconds(pause), cancellationToken).ConfigureAwait(false);
            // A slow status read is charged in full, so the budget cannot outlast the wall clock.
            left -= Math.Max(pause, Environment.TickCount64 - polled);
        }

        // A timeout or a player change is only logged. The caller then checks stillWanted and may
        // send the next step anyway.
        LoaderLog.Info("plan.server-wait", new
        {
            session.ProcessId,
            Timeout = true,
            Waited = after is null ? (long?)null : Environment.TickCount64 - startedAt
        });
    }

    /// <summary>Waits for the bot to report that the fish the wait consumed has been answered.</summary>
    private static async Task ServerAnsweredAsync(IPlatformServices platform, AgentSession session, long before, Func<TimeSpan, CancellationToken, Task> delay, CancellationToken cancellationToken)
    {
        var startedAt = Environment.TickCount64;
        var waited = 0;

        // Same rule as the catch-up loop: at most 25 polls of 20 ms, even if delay returns at
        // once.
        while (Math.Max(waited, Environment.TickCount64 - startedAt) < ServerAnswerLimitMs)
        {
            var (_, now) = await ServerWaitAsync(platform, session, cancellationToken).ConfigureAwait(false);

            if (now is { } current && current.Seq > before)
            {
                LoaderLog.Info("plan.server-answer", new
                {
                    session.ProcessId,
                    Answered = true,
                    current.Seconds,
                    current.AgeMs,
                    Waited = Environment.TickCount64 - startedAt
                });

                return;
            }

            await delay(TimeSpan.FromMilliseconds(ServerWaitPollMs), cancellationToken).ConfigureAwait(false);
            waited += ServerWaitPollMs;
        }

        LoaderLog.Info("plan.server-answer", new
        {
            session.ProcessId,
            Answered = false,
            Waited = Environment.TickCount64 - startedAt
        });
    }

    /// <summary>
    /// Answered is false only for the exception types listed; anything else, cancellation included,
    /// propagates.
    /// </summary>
    private static async Task<(bool Answered, SpecialistWait? Wait)> ServerWaitAsync(IPlatformServices platform, AgentSession session, CancellationToken cancellationToken)
    {
        try
        {
            var snapshot = await platform.ReceiveAsync(session, "status", cancellationToken).ConfigureAwait(false);
            return (true, snapshot.SpecialistWait);
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or InvalidDataException or IOException or TimeoutException)
        {
            return (false, null);
        }
    }
}
