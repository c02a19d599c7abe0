namespace SolnoRio.Loader.Core;

/// <summary>What follows the partner's specialist card: nothing more, a try with the next wear, or a try again.</summary>
public enum PartnerNext
{
    Done,
    WithNextWear,
    Retry,
}
