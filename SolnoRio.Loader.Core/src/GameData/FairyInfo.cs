namespace SolnoRio.Loader.Core.GameData;

/// <summary>Elemental affinity of the character's fairy.</summary>
/// <param name="Element">Element id.</param>
/// <param name="Rate">Elemental rate.</param>
public sealed record FairyInfo(int Element, int Rate);
