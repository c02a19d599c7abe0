namespace SolnoRio.Loader.Core;

/// <summary>What the hunt goes after: monsters within <see cref="Range"/> cells of the character.</summary>
public sealed record HuntOptions(int Range = HuntOptions.DefaultRange)
{
    public const int DefaultRange = 10;
}
