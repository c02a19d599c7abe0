using System.Globalization;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.Accounts;
using SolnoRio.Stubs;

namespace SolnoRio.Loader;

/// <summary>
/// Builds the game-account sign-in: over the account-service stand-in (its accounts file is
/// <c>gameforge-accounts.json</c> beside the program), the vault over the secret store, and this
/// installation's identity.
/// </summary>
public static class GameforgeStart
{
    public static string AccountsFile => Path.Combine(AppContext.BaseDirectory, "gameforge-accounts.json");

    public static GameforgeSignIn Create(ISecretStore store, string accountsFile)
        => new(new AccountServiceStandIn(accountsFile, TimeProvider.System), new GameforgeSignInVault(store), Identity(), TimeProvider.System);

    /// <summary>
    /// A random id kept in the program's local data folder from the first start on, and the UI language.
    /// </summary>
    private static GameforgeIdentity Identity()
    {
        var path = Path.Combine(LoaderLog.Directory, "installation-id");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(LoaderLog.Directory);
            File.WriteAllText(path, Guid.NewGuid().ToString("N"));
        }
        return new(File.ReadAllText(path).Trim(), CultureInfo.CurrentUICulture.Name);
    }
}
