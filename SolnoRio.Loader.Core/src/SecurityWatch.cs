namespace SolnoRio.Loader.Core;

/// <summary>The watch a card's security switch runs over its account.</summary>
public sealed class SecurityWatch;
