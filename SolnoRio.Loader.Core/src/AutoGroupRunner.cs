namespace SolnoRio.Loader.Core;

/// <summary>The runner that forms an account's group by itself.</summary>
public sealed class AutoGroupRunner;
