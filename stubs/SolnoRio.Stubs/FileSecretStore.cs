// Stand-in for the OS secret store (Windows Credential Manager / DPAPI): the entries live in one
// plain JSON file on this machine. Nothing in it is protected; it only keeps the contract.
using System.Text.Json;
using SolnoRio.Loader.Core;

namespace SolnoRio.Stubs;

/// <summary>A file-backed <see cref="ISecretStore"/>: an entry never set, or set to "", reads as null.</summary>
public sealed class FileSecretStore(string path) : ISecretStore
{
    private readonly Lock _gate = new();

    public string? Get(string name)
    {
        lock (_gate)
            return Read().TryGetValue(name, out var value) && value.Length > 0 ? value : null;
    }

    public void Set(string name, string value)
    {
        lock (_gate)
        {
            var entries = Read();
            // Forgetting ("") removes the entry.
            if (string.IsNullOrEmpty(value)) entries.Remove(name);
            else entries[name] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(entries));
        }
    }

    private Dictionary<string, string> Read() =>
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [] : [];
}
