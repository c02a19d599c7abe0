using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace SolnoRio.Loader.Core;

/// <summary>
/// One account of a party plan: its character or its process, whether it leads, and the flags its
/// own run takes. Each member runs exactly what those flags say, through its own <see cref="BehaviourLoop"/>.
/// </summary>
public sealed record PartyMember(string? Character, int? ProcessId, bool Leader, IReadOnlyList<string> Args)
{
    /// <summary>How the member is named in reports: its character, else its process.</summary>
    public string Label => Character ?? string.Create(CultureInfo.InvariantCulture, $"pid {ProcessId}");
}

/// <summary>
/// The plan a human writes: how many seconds the party runs, and its members, at most one of them
/// the leader.
/// </summary>
public sealed record PartyPlan(int Seconds, IReadOnlyList<PartyMember> Members)
{
    public const string SchemaVersion = "solnorio.party-plan/v1";

    /// <summary>The largest party plan accepted, in bytes.</summary>
    public const int MaxBytes = 16 * 1024;

    /// <summary>A group is a handful of people; past this it is a mistake, not a group.</summary>
    public const int MaxMembers = 8;

    /// <summary>
    /// The command a member really runs: <c>--agent-run</c> with its own process, its own flags and
    /// the sending switch. <see cref="RunCommand.Parse"/> is the validation every one of those values
    /// is held to.
    /// </summary>
    public static RunCommand CommandFor(PartyMember member, int processId)
    {
        ArgumentNullException.ThrowIfNull(member);
        return RunCommand.Parse(["--agent-run", processId.ToString(CultureInfo.InvariantCulture),
                                 .. member.Args, "--confirm-send"]);
    }

    /// <summary>
    /// Reads a party plan file: at most <see cref="MaxBytes"/>, of this <see cref="SchemaVersion"/>,
    /// <c>{"schemaVersion", "seconds", "members": [{"character" or "processId", "leader", "args"}]}</c>,
    /// held to every check of a plan. Anything else is an <see cref="InvalidDataException"/>.
    /// </summary>
    public static PartyPlan Read(string path)
    {
        if (new FileInfo(path).Length > MaxBytes)
            throw new InvalidDataException($"A party plan is at most {MaxBytes} bytes.");
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            if (root.GetProperty("schemaVersion").GetString() != SchemaVersion)
                throw new InvalidDataException($"A party plan says \"schemaVersion\": \"{SchemaVersion}\".");
            return Validated(new PartyPlan(root.GetProperty("seconds").GetInt32(), [.. root.GetProperty("members").EnumerateArray()
                .Select(member => new PartyMember(
                    member.TryGetProperty("character", out var character) ? character.GetString() : null,
                    member.TryGetProperty("processId", out var process) ? process.GetInt32() : null,
                    member.TryGetProperty("leader", out var leader) && leader.GetBoolean(),
                    member.TryGetProperty("args", out var args) ? [.. args.EnumerateArray().Select(arg => arg.GetString()!)] : []))]));
        }
        catch (Exception failure) when (failure is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException($"The party plan is not readable: {failure.Message}", failure);
        }
    }

    private static PartyPlan Validated(PartyPlan plan)
    {
        // Zero members and nine or more are both refused; a party with no leader is allowed.
        if (plan.Members.Count is < 1 or > MaxMembers)
            throw new InvalidDataException($"A party has 1 to {MaxMembers} members.");
        // Only one leader is allowed because RunAsync reads a single leader id and hands that same
        // id to every member.
        if (plan.Members.Count(member => member.Leader) > 1)
            throw new InvalidDataException("A party has at most one leader.");
        // Characters are compared case-insensitively, so "Ann" and "ANN" count as the same
        // account. A member without a character is keyed by its process id.
        if (plan.Members.Select(member => member.Character?.ToUpperInvariant()
                                          ?? member.ProcessId?.ToString(CultureInfo.InvariantCulture)
                                          ?? throw new InvalidDataException("A member names its character or its process."))
                     .Distinct().Count() != plan.Members.Count)
            throw new InvalidDataException("An account appears twice.");
        // A member's flags are parsed exactly like its own command line would be: a wrong value is the
        // party's problem, not a thing to discover once its session is already open.
        foreach (var member in plan.Members)
            try { CommandFor(member, 1); }
            catch (ArgumentException exception)
            { throw new InvalidDataException($"{member.Label}: {exception.Message}", exception); }
        // The plan comes back unchanged once every check has passed.
        return plan;
    }
}

/// <summary>One account of the party: its member, the command it really runs, and the session of that command.</summary>
public sealed record PartyAccount(PartyMember Member, RunCommand Command, AgentSession Session);

/// <summary>One tick that did something, attributed to the account that did it.</summary>
public sealed record PartyEvent(string Account, BehaviourTick Tick);

/// <summary>How one member's run ended: how many actions it took and which source stopped it.</summary>
public sealed record PartyResult(string Account, long Actions, string? StoppedBecause);

public static class PartyRunner
{
    /// <summary>
    /// The leader's character id, read from its agent state. Fails when the leader is not logged in yet.
    /// </summary>
    public static async Task<int> LeaderIdAsync(IPlatformServices platform, AgentSession leader,
                                                CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(platform);
        ArgumentNullException.ThrowIfNull(leader);
        var state = await platform.GetAgentStateAsync(leader, cancellationToken).ConfigureAwait(false);
        // Fails before the party clock starts, so no member begins a run without the leader's id.
        var identity = state.Identity.Value;
        if (identity is null)
            throw new InvalidOperationException("The leader's character is not readable yet: log it in before the party starts.");
        return identity.Id;
    }

    /// <summary>
    /// One member's whole run, ticking until the budget is over or a tick stops it. The report gets
    /// every tick that did something; idle waits stay quiet.
    /// </summary>
    public static async Task<PartyResult> RunMemberAsync(string account, BehaviourLoop loop, Action<PartyEvent> report,
                                                         Func<bool> keepGoing, Func<Task> pause,
                                                         CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(loop);
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(keepGoing);
        ArgumentNullException.ThrowIfNull(pause);
        long actions = 0;
        // The budget is checked only before each tick, so a run can overshoot it by one tick plus
        // one pause.
        while (keepGoing())
        {
            var ticks = await loop.TickAsync(cancellationToken).ConfigureAwait(false);
            // Only "wait" ticks are filtered out; stops, acts and anything else are reported.
            foreach (var tick in ticks.Where(tick => tick.Status != "wait"))
                report(new PartyEvent(account, tick));
            // Only acts that were actually sent count. A tick whose Sent is false or null adds
            // nothing, so three acts with one unsent add two.
            actions += ticks.Count(tick => tick.Status == "act" && tick.Sent == true);
            // Ticks in the same batch before the stop have already been reported and counted.
            var stop = ticks.FirstOrDefault(tick => tick.Status == "stop");
            if (stop is not null)
                return new PartyResult(account, actions, $"{stop.Source}: {stop.Reason}");
            await pause().ConfigureAwait(false);
        }
        // A null reason means the budget ran out rather than a tick stopping the run.
        return new PartyResult(account, actions, null);
    }

    /// <summary>
    /// Every member's loop, together, until the shared budget. Each one has its own session and its
    /// own process, so there is no shared state between them beyond the clock and the leader's id.
    /// Each member pauses <c>650ms</c> between ticks.
    /// </summary>
    public static async Task<IReadOnlyList<PartyResult>> RunAsync(IPlatformServices platform,
                                                                  IReadOnlyList<PartyAccount> accounts,
                                                                  PartyPlan plan,
                                                                  Func<PartyAccount, QuestInputs> questInputs,
                                                                  Action<PartyEvent> report,
                                                                  CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(platform);
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(questInputs);
        var leader = accounts.FirstOrDefault(account => account.Member.Leader);
        // The leader's id is read once, before the clock starts. With no leader, every loop gets
        // null.
        int? leaderId = leader is null ? null : await LeaderIdAsync(platform, leader.Session, cancellationToken).ConfigureAwait(false);
        // One stopwatch serves every member, so all budgets end together, and each loop sees the
        // same elapsed time.
        var clock = Stopwatch.StartNew();
        // Results come back in the order of the accounts. If one member throws, WhenAll still
        // waits for the others to reach their budget and then throws, so no results are returned.
        return await Task.WhenAll(accounts.Select(account =>
        {
            var loop = BehaviourFactory.Create(platform, account.Session, account.Command,
                                               () => clock.ElapsedMilliseconds, leaderId,
                                               questInputs(account));
            return RunMemberAsync(account.Member.Label, loop, report,
                                  () => clock.Elapsed.TotalSeconds < plan.Seconds,
                                  () => Task.Delay(DashboardViewModel.TurnMs, cancellationToken), cancellationToken);
        })).ConfigureAwait(false);
    }
}
