using CommunityToolkit.Mvvm.ComponentModel;

namespace SolnoRio.Loader.Core;

/// <summary>
/// One of the character's skills under its account on the Combat page: its name, and whether it is
/// among the account's <see cref="GameClientProcess.TickedSkills"/>.
/// </summary>
public sealed class SkillChoice : ObservableObject
{
    private readonly GameClientProcess _client;

    public SkillChoice(GameClientProcess client, int vnum, string label)
    {
        (_client, VNum, Label) = (client, vnum, label);
        client.TickedSkills.CollectionChanged += (_, _) => OnPropertyChanged(nameof(Ticked));
    }

    public int VNum { get; }
    public string Label { get; }

    /// <summary>Ticking adds the skill to the account's ticked skills, unticking takes it out.</summary>
    public bool Ticked
    {
        get => _client.TickedSkills.Contains(VNum);
        set
        {
            if (value && !Ticked)
                _client.TickedSkills.Add(VNum);
            else if (!value)
                _client.TickedSkills.Remove(VNum);
        }
    }
}
