namespace SolnoRio.Loader.Core.Licensing;

/// <summary>What redeeming a licence key came to.</summary>
public enum RedeemResult
{
    Redeemed,

    /// <summary>The key is not valid or was already used.</summary>
    InvalidKey,

    /// <summary>The key is for a plan that does not raise the current one.</summary>
    PlanNotRaised,

    SignedOut,

    /// <summary>The service could not be reached or gave no usable answer.</summary>
    Failed,
}
