namespace SolnoRio.Loader.Core;

/// <summary>The travel items each account was seen to hold.</summary>
public sealed class TravelItemMemory;
