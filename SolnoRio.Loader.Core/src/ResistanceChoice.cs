namespace SolnoRio.Loader.Core;

/// <summary>One entry of the resistance list: the element (-1 for the fight's own), its label and whether it is the one picked.</summary>
public sealed record ResistanceChoice(int Element, string Label, bool IsSelected);
