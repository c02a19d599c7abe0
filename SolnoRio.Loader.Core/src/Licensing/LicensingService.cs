namespace SolnoRio.Loader.Core.Licensing;

/// <summary>
/// Settings the Licensing Service path needs: the Service base URL and
/// the platform keys pinned in the bundle's mirrored licensing.settings.json.
/// </summary>
public sealed record LicensingSettings(
    Uri ServiceUrl,
    string Issuer,
    PinnedKeys EntitlementKeys,
    PinnedKeys ManifestKeys,
    string Architecture,
    string Channel = "stable");

/// <summary>
/// A registered attempt to bind a license to the installation: the one-time sign-in URL the
/// ViewModel opens in the user's browser, plus the completion task that resolves once the
/// license is bound and the install context written. Produced by
/// <see cref="ILicensingService.BeginSignInAsync"/>.
/// </summary>
public sealed record SignInAttempt(Uri Url, Task<bool> Completion);

/// <summary>
/// A signed update offer: the decision <see cref="UpdateKind"/> component of a
/// <see cref="ParsedManifest"/> (the manifest's decision component for its channel) together
/// with that manifest's record. Produced by <see cref="ILicensingService.CheckForUpdateAsync"/>;
/// the in-app updater consumes <see cref="Manifest"/> solely for promote and rollback
/// requirements — the artifact bytes it updates from stay the artifact verifier's
/// responsibility.
/// </summary>
public sealed record UpdateOffer(UpdateKind Kind, UpdateManifest Manifest);
