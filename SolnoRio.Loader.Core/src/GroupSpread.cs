namespace SolnoRio.Loader.Core
{
    /// <summary>
    /// Where a group's members stand around their leader.
    /// </summary>
    /// <param name="Cells">How far around them a member may stand; 0: free.</param>
    public readonly record struct GroupSpread(GroupPlace? Leader, bool Hold, int Cells);
}
