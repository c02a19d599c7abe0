namespace SolnoRio.Loader.Core;

/// <summary>
/// The exchange window from the status topic: whether it is open, its sequence, the partner and what
/// the partner offers, and how it closed (1 once carried out) when it has.
/// </summary>
public sealed record ExchangeShown(
    bool Open, long Seq, int PartnerId, long PartnerGold, long PartnerBank, int? Closed,
    IReadOnlyList<TradeItem>? PartnerItems)
{
    /// <summary>Whether the partner offers an item of this number.</summary>
    public bool PartnerOffers(int vnum) => PartnerItems?.Any(item => item.VNum == vnum) == true;
}
