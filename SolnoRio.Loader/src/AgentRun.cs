using System.Diagnostics;
using System.Globalization;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.GameData;
using SolnoRio.Loader.Platform;
using SolnoRio.Stubs;

namespace SolnoRio.Loader;

/// <summary>
/// The runs without the window: <c>--agent-run &lt;pid&gt; …</c> runs that account's behaviours as
/// <see cref="RunCommand"/> reads its flags, and <c>--party &lt;plan.json&gt;</c> runs the members of
/// a party plan together through <see cref="PartyRunner"/>. Every tick that does something is
/// printed, then how each run ended. A bad command or plan prints its message and exits with 2; a
/// party on a plan without multibox prints why and exits with 1.
/// </summary>
public static class AgentRun
{
    private static readonly Lazy<AgentPlatform> s_platform = new(() => new AgentPlatform(LoaderOptions.GameProcess));

    /// <summary>
    /// Attaches to the game client of a process id, or else of a character name,
    /// and gives the platform and the session to run over: the program's agent link
    /// (<see cref="AgentPlatform"/>), which finds a game client by its process id only.
    /// </summary>
    public static Func<int?, string?, CancellationToken, Task<(IPlatformServices Platform, AgentSession Session)>> Attach { get; set; }
        = async (processId, character, cancellationToken) => processId is { } id
            ? (s_platform.Value, await s_platform.Value.AttachAsync(id, cancellationToken).ConfigureAwait(false))
            : throw new NotSupportedException($"{character}: the agent link finds a game client by its process id; give the member its processId.");

    /// <summary>The licensing the plan of a party is asked through: the one the window starts; a party's game clients are attached, so no update installs.</summary>
    public static Func<LicensingStart> Licensing { get; set; }
        = () => LicensingStart.ForThisBuild(App.SecretStore ?? new FileSecretStore(Path.Combine(LoaderLog.Directory, "secrets.json")), () => false);

    /// <summary>The exit code of a headless run, or null when the arguments ask for the window.</summary>
    public static int? Run(string[] args, TextWriter output)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(output);
        output = TextWriter.Synchronized(output);
        try
        {
            return args switch
            {
                ["--agent-run", ..] => SingleAsync(args, output).GetAwaiter().GetResult(),
                ["--party", var plan] => PartyAsync(plan, output).GetAwaiter().GetResult(),
                _ => null,
            };
        }
        catch (Exception failure) when (failure is ArgumentException or InvalidDataException or IOException
            or NotSupportedException or InvalidOperationException or TimeoutException)
        {
            output.WriteLine(failure.Message);
            return failure is ArgumentException or InvalidDataException ? 2 : 1;
        }
    }

    private static async Task<int> SingleAsync(string[] args, TextWriter output)
    {
        var command = RunCommand.Parse(args);
        var (platform, session) = await Attach(command.ProcessId, null, CancellationToken.None).ConfigureAwait(false);
        var clock = Stopwatch.StartNew();
        var stopped = false;
        Console.CancelKeyPress += (_, press) => { press.Cancel = true; stopped = true; };
        var loop = BehaviourFactory.Create(platform, session, command, () => clock.ElapsedMilliseconds, null, new QuestInputs(Names(platform, [session])));
        var result = await PartyRunner.RunMemberAsync(string.Create(CultureInfo.InvariantCulture, $"pid {command.ProcessId}"), loop,
            happened => Print(output, happened),
            () => !stopped && (command.Seconds is not { } seconds || clock.Elapsed.TotalSeconds < seconds),
            () => Task.Delay(DashboardViewModel.TurnMs), CancellationToken.None).ConfigureAwait(false);
        Print(output, result);
        return 0;
    }

    private static async Task<int> PartyAsync(string path, TextWriter output)
    {
        var plan = PartyPlan.Read(path);
        // A party runs several game clients together: the plan's multibox, over the licence kept on this machine.
        using (var licensing = Licensing())
        {
            licensing.Host.Runtime.LoadCached();
            if (licensing.Gate.LockedReason("multibox") is { } locked)
            {
                output.WriteLine(locked);
                return 1;
            }
        }
        IPlatformServices? platform = null;
        var accounts = new List<PartyAccount>();
        foreach (var member in plan.Members)
        {
            (platform, var session) = await Attach(member.ProcessId, member.Character, CancellationToken.None).ConfigureAwait(false);
            accounts.Add(new PartyAccount(member, PartyPlan.CommandFor(member, session.ProcessId), session));
        }
        // The members share one group book, so each follows the party's leader, and the portal graph the dashboard keeps.
        var inputs = new QuestInputs(Names(platform!, [.. accounts.Select(account => account.Session)]), new GroupBook(),
            PortalGraph.Load(Path.Combine(ProfileStore.DefaultFolder, "portal-graph.json")));
        var results = await PartyRunner.RunAsync(platform!, accounts, plan, _ => inputs,
            happened => Print(output, happened), CancellationToken.None).ConfigureAwait(false);
        foreach (var result in results)
            Print(output, result);
        return 0;
    }

    /// <summary>The game's names from the folder of the first game client whose data can be read, as the dashboard reads them.</summary>
    private static GameNames Names(IPlatformServices platform, IEnumerable<AgentSession> sessions)
        => sessions.Select(session => platform.GameFolder(session.ProcessId) is { } folder ? GameNames.Load(folder) : GameNames.Empty)
            .FirstOrDefault(names => names != GameNames.Empty) ?? GameNames.Empty;

    private static void Print(TextWriter output, PartyEvent happened)
        => output.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"{happened.Account}: {happened.Tick.Source} {happened.Tick.Status}: {happened.Tick.Reason}{(happened.Tick.Sent is { } sent ? sent ? " (sent)" : $" (not sent: {happened.Tick.Refusal})" : "")}"));

    private static void Print(TextWriter output, PartyResult result)
        => output.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"{result.Account}: {result.Actions} actions, {result.StoppedBecause ?? "the time ran out"}"));
}
