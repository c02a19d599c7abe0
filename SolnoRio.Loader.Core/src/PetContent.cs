namespace SolnoRio.Loader.Core;

/// <summary>
/// The pet that is out, or Present false with zeros when none is; the partner rides along either way.
/// </summary>
public sealed record PetContent(
    bool Present, int Id, int Vnum, int HpPercent, int Speed, bool CantMove, bool CantAttack, string? Name,
    PartnerContent? Partner, int? Loyalty);
