using SolnoRio.Loader.Core;

namespace SolnoRio.Loader.Tests;

/// <summary>An in-memory secret store under the one contract: an entry never set or set to "" reads as null.</summary>
public sealed class MemorySecretStore : ISecretStore
{
    public Dictionary<string, string> Entries { get; } = [];

    public string? Get(string name) => Entries.TryGetValue(name, out var value) && value.Length > 0 ? value : null;

    public void Set(string name, string value) => Entries[name] = value;
}
