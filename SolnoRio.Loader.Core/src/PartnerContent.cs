namespace SolnoRio.Loader.Core;

/// <summary>The partner that is out, whether it wears its specialist card, and its loyalty when known.</summary>
public sealed record PartnerContent(bool Present, int Id, bool? Transformed, int? Loyalty);
