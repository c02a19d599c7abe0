namespace SolnoRio.Loader.Core;

/// <summary>
/// The OS secret store, by entry name. One contract for every reader: an entry never set, or set
/// to "" (how forgetting is written), reads as null.
/// </summary>
public interface ISecretStore
{
    string? Get(string name);

    void Set(string name, string value);
}
