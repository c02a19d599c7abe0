namespace SolnoRio.Loader.Core;

/// <summary>The hunt's choice of monster.</summary>
public static class HuntEngine
{
    /// <summary>
    /// The live monster nearest the character within the hunt's range, by the larger axis gap;
    /// a tie goes to the lower id. Null when none is.
    /// </summary>
    public static NearbyMonster? TargetMonster(HuntOptions hunt, SceneContent scene, Position self)
    {
        ArgumentNullException.ThrowIfNull(hunt);
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(self);
        return scene.Monsters
            .Select(monster => (Monster: monster, Distance: Math.Max(Math.Abs(monster.X - self.X), Math.Abs(monster.Y - self.Y))))
            .Where(entry => entry.Monster.HpPercent != 0 && entry.Distance <= hunt.Range)
            .OrderBy(entry => entry.Distance).ThenBy(entry => entry.Monster.Id)
            .Select(entry => entry.Monster).FirstOrDefault();
    }
}
