namespace SolnoRio.Loader.Core;

/// <summary>One row of the global specialist-card picker: what it says and how many accounts it reaches.</summary>
public sealed record GlobalSpChoice(string Label, int Wearing);
