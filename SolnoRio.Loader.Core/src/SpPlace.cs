namespace SolnoRio.Loader.Core;

/// <summary>Where a specialist card is: worn, in the equipment bag, or in the specialist tab.</summary>
public enum SpPlace
{
    Worn,
    Equipment,
    Specialist,
}
