namespace SolnoRio.Loader.Core;

/// <summary>The choices of every account by its name, and the switches they share.</summary>
public sealed class AccountChoiceSet
{
    public SharedSwitches Shared { get; set; } = new();

    public Dictionary<string, AccountChoice> Accounts { get; set; } = new(StringComparer.Ordinal);

    /// <summary>The account's choices, or null when it has none yet.</summary>
    public AccountChoice? Find(string account) => Accounts.GetValueOrDefault(account);
}
