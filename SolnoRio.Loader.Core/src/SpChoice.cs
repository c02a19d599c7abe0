namespace SolnoRio.Loader.Core;

/// <summary>A specialist card a card's picker offers: the card and its name.</summary>
public sealed record SpChoice(SpCard Card, string Label);
