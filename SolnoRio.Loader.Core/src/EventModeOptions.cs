using System;
using System.Collections.Generic;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The settings of the event mode.
/// </summary>
/// <param name="MinLevel">The lowest level that may go in.</param>
/// <param name="Invitation">Enter by accepting the invitation of an event instead of talking to the gate.</param>
/// <param name="GateNpc">The virtual number of the NPC that lets in to the event map.</param>
/// <param name="GateRunType">The NosTale value of the gate NPC's standard list of things to do.</param>
/// <param name="StopWhenDone">Close the connection once the character is in the event map.</param>
/// <param name="EventMap">The map the event is played on, 0 when the mode does not look at it.</param>
public sealed record EventModeOptions(
    int MinLevel,
    bool Invitation,
    int GateNpc,
    int GateRunType,
    bool StopWhenDone,
    int EventMap = 0,
    int InvitationType = 1,
    long EntryDelayMs = 0,
    long EntryWindowMs = EventModeEngine.EntryWindowMs,
    IReadOnlyList<string>? RaidLeaders = null,
    RaidLeaderOptions? Lead = null,
    // Several events at once: any of these types is taken, whichever comes. Empty is the
    // ordinary event with its one type.
    IReadOnlyList<int>? InvitationTypes = null,
    // Kill the event and give up on it after this long, 0 does not give up. For the events
    // that take a long time to finish.
    long GiveUpMs = 0)
{
    /// <summary>The level needed in Land of Death.</summary>
    public const int LandOfDeathLevel = 65;

    /// <summary>The NosTale run type of Land of Death.</summary>
    public const int LandOfDeathRunType = 150;

    /// <summary>The entry delay of the tank while the DPS and the support wait.</summary>
    public const long TankEntryDelayMs = 30000;

    /// <summary>The number of the NPC that gets into Land of Death from the sea.</summary>
    public const int LandOfDeathGate = 453;

    /// <summary>The map of Land of Death.</summary>
    public const int LandOfDeathMap = 150;

    // The invitation that was already answered: a command restart forgets what it
    // answered, so without this the character would be asked again.
    public (uint Sequence, int Type)? Answered { get; init; }

    /// <summary>
    /// Either entry path must be possible. Invitation mode needs no NPC, while gate mode needs a
    /// gate number of at least 1, so zero or a negative number throws before the mode runs.
    /// </summary>
    public EventModeOptions Checked() =>
        Invitation || GateNpc >= 1
            ? this
            : throw new ArgumentException("The mode needs the number of the NPC that opens the gate.");
}
