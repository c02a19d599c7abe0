using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolnoRio.Loader.Core;

public sealed partial class DashboardViewModel : ObservableObject
{
    private static readonly TimeSpan AgentLossPace = TimeSpan.FromMinutes(1);

    /// <summary>Wait after a turn is offered to the giver.</summary>
    private static readonly TimeSpan GiverTurnWait = TimeSpan.FromSeconds(5);

    /// <summary>Time a partner must spend on the map between two
    /// combat entries, or the game refuses the second.</summary>
    private static readonly TimeSpan StayBeforeInstantCombat =
        TimeSpan.FromMinutes(5);

    /// <summary>Time a claim is given to show in a bag.</summary>
    private static readonly TimeSpan SeedsShowWait = TimeSpan.FromSeconds(2);

    /// <summary>Pace a claim is read at.</summary>
    private static readonly TimeSpan SeedsShowRead =
        TimeSpan.FromMilliseconds(250);

    /// <summary>Add one dashboard setting to the tweaks a client is told
    /// to keep.</summary>
    /// <param name="values">Settings the dashboard holds.</param>
    /// <param name="wanted">Tweaks wanted so far, by key.</param>
    /// <param name="setting">Setting key.</param>
    /// <param name="tweak">Key the agent keeps it by.</param>
    /// <param name="value">Value the tweak holds (the cast bar's ms,
    /// the speed), when it takes one.</param>
    private static void WantTweak(
        string setting, string tweak, int? value,
        IDictionary<string, int?> wanted, ISettingValues values)
    {
        if (values.Toggle("cheats." + setting))
        {
            wanted[tweak] = value;
        }
    }

    /// <summary>Read how long a partner wear retry has left.</summary>
    /// <param name="client">Client the retry belongs to.</param>
    /// <returns>Time left, or none when no retry is set.</returns>
    private static long? When(GameClientProcess client)
    {
        if (client.PartnerSpRetryAt is not { } at)
        {
            return null;
        }

        return at - Environment.TickCount64;
    }

    /// <summary>Write back what the answer about the next wear changed.</summary>
    /// <param name="next">The client's answer.</param>
    /// <param name="client">Client the wear belongs to.</param>
    /// <param name="name">Name the wear was made for.</param>
    private static void Resolve(
        PartnerNext next, GameClientProcess client, string name)
    {
        switch (next)
        {
            case PartnerNext.Done:
                client.PartnerSpFor = name;
                client.PartnerSpRetryAt = null;
                client.PartnerSpMisses = 0;
                return;

            case PartnerNext.WithNextWear:
                // Another wear is due, so the next wear goes out at once.
                client.PartnerSpRetryAt = null;
                client.PartnerSpMisses = 0;
                return;

            default:
                client.PartnerSpMisses++;
                client.PartnerSpRetryAt =
                    Environment.TickCount64 +
                    SpWorkflow.WearAgainAfterMs(
                        client.PartnerSpMisses);
                return;
        }
    }

    /// <summary>Shared state of the loop.</summary>
    private sealed class AutopilotState
    {
        /// <summary>Day last reacted to with the period off, and whether
        /// it was still open.</summary>
        public (DateTime day, bool open)? Period { get; set; }

        /// <summary>Window Land of Death is seen closed in.</summary>
        public DateTime? LandOfDeathWindow { get; set; }

        /// <summary>Whether the window has come and gone.</summary>
        public bool LandOfDeathDone { get; set; }

        /// <summary>Gate trips made so far.</summary>
        public int GateTrips { get; set; }

        /// <summary>True while a gate trip is under way.</summary>
        public bool OnGateTrip { get; set; }

        /// <summary>Groups already tried out on a server.</summary>
        public HashSet<string> Ended { get; } = new();

        /// <summary>Times a group in the plan refused out, by name.</summary>
        public Dictionary<string, int> Refusals { get; } = new();

        /// <summary>Clock the bags were last read at, so the walk loop
        /// does not open the bag every slice.</summary>
        public long LookedAtMs { get; set; } = long.MinValue / 2;
    }
}
