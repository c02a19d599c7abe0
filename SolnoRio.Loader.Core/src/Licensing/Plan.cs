namespace SolnoRio.Loader.Core.Licensing;

/// <summary>
/// The plans, smallest first. The order is load-bearing: the code compares plans as numbers, so a
/// larger value is a larger plan.
/// </summary>
public enum Plan
{
    Free,
    Plus,
    Pro,
}
