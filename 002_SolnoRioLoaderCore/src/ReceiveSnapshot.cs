namespace SolnoRio.Loader.Core;

/// <summary>
/// The status topic: whether the agent watches the game's messages at all (On), and what they
/// show now: the raid, the time-space room, the dialog, gold, the exchange window, effect signals,
/// hits and the specialist card's wait. Anything not shown is null.
/// </summary>
public sealed record ReceiveSnapshot
{
    public bool On { get; init; }
    public RaidShown? Raid { get; init; }
    public RoomShown? Room { get; init; }
    public DialogShown? Dialog { get; init; }
    public GoldShown? Gold { get; init; }
    public ExchangeShown? Exchange { get; init; }
    public IReadOnlyList<EffectSignal>? Signals { get; init; }
    public CombatShown? Combat { get; init; }
    public SpecialistWait? SpecialistWait { get; init; }
}
