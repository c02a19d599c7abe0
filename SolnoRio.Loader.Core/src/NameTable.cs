namespace SolnoRio.Loader.Core;

/// <summary>The game names a list of numbers is typed from: none, or monsters (NPCs among them), maps, skills or items.</summary>
public enum NameTable
{
    None,
    Monster,
    Map,
    Skill,
    Item,
}
