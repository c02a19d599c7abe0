using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolnoRio.Loader.Core;

/// <summary>
/// One running game client and the loader's link to its agent, as the dashboard shows and drives
/// it: who plays in it and where, the bot mode asked for and the one running, and the account's
/// picks (map, specialist card, resistance, skills) and switches.
/// </summary>
public sealed partial class GameClientProcess(int processId) : ObservableObject
{
    public int ProcessId { get; } = processId;

    [ObservableProperty] private AgentLink _agentLink;
    [ObservableProperty] private string? _agentNote;
    [ObservableProperty] private AgentSession? _agent;

    [ObservableProperty] private long? _characterId;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Display))] private string? _characterName;
    [ObservableProperty] private int? _characterLevel;
    /// <summary>The map the character stands on; 0 while unknown.</summary>
    [ObservableProperty] private int _mapId;
    [ObservableProperty] private int? _lastChannel;
    /// <summary>The character snapshot last read from the agent, the bags among it; null before the first read.</summary>
    [ObservableProperty] private CharacterSnapshot? _snapshot;

    /// <summary>The mode the player or the auto-pilot asked for.</summary>
    [ObservableProperty] private string _botMode = "Manual";
    /// <summary>The mode actually running.</summary>
    [ObservableProperty] private string _appliedBotMode = "Manual";
    [ObservableProperty] private bool _autopiloted;
    /// <summary>The map the character travels to; 0 for none.</summary>
    [ObservableProperty] private int _travelTarget;
    [ObservableProperty] private MapEntry? _selectedMap;

    [ObservableProperty] private bool _cheatEnabled;
    [ObservableProperty] private bool _securityEnabled;
    /// <summary>Eco mode.</summary>
    [ObservableProperty] private bool _performanceEnabled;
    [ObservableProperty] private int _wantedSp;
    [ObservableProperty] private int _wantedResistance;
    /// <summary>The specialist card the character wears; null when it wears none or the bags are not read yet.</summary>
    [ObservableProperty] private SpChoice? _wornSpChoice;
    /// <summary>The specialist cards the character holds, worn first, for the card's picker.</summary>
    [ObservableProperty] private IReadOnlyList<SpChoice> _spChoices = [];

    Dictionary<int, int> _cooldowns = [];
    Dictionary<int, SkillCondition> _conditions = [];

    /// <summary>Called after the travel target changes.</summary>
    public Action? TravelChanged { get; set; }

    /// <summary>The name the client goes by on screen: its character's, or its process's.</summary>
    public string Display => CharacterName ?? UiText.F("Game client {0}", ProcessId);

    /// <summary>Announces <see cref="Display"/> again once the window's language changed.</summary>
    internal void LanguageChanged() => OnPropertyChanged(nameof(Display));

    /// <summary>The run's counters, fed from the bags read; <see cref="StatRows"/> shows them.</summary>
    public AccountStats Stats { get; } = new(Environment.TickCount64);

    [ObservableProperty] private IReadOnlyList<StatRow> _statRows = [];

    /// <summary>The overview chips: the active effects, the worn amulet and the quests in progress.</summary>
    [ObservableProperty] private IReadOnlyList<EffectChip> _chips = [];

    /// <summary>The skills ticked for the rotation.</summary>
    public ObservableCollection<int> TickedSkills { get; } = [];

    /// <summary>The character's skills as the agent reads them, named, for the Combat page's ticks.</summary>
    [ObservableProperty] private IReadOnlyList<SkillChoice> _skillChoices = [];

    /// <summary>Lets one scripted action run on the client at a time.</summary>
    public SemaphoreSlim ActionGate { get; } = new(1, 1);

    /// <summary>When the partner's specialist card is tried again (tick ms), how often it missed, and for which card.</summary>
    public long? PartnerSpRetryAt { get; set; }
    public int PartnerSpMisses { get; set; }
    public string? PartnerSpFor { get; set; }

    partial void OnTravelTargetChanged(int value) => TravelChanged?.Invoke();

    /// <summary>Ticks exactly these skills.</summary>
    public void RestoreSkills(IReadOnlyList<int> skills)
    {
        TickedSkills.Clear();
        foreach (int skill in skills)
            TickedSkills.Add(skill);
    }

    /// <summary>Puts back the cooldowns picked per skill.</summary>
    public void RestoreSkillCooldowns(IReadOnlyDictionary<int, int> cooldowns) => _cooldowns = new(cooldowns);

    /// <summary>The cooldowns picked per skill; null when none is.</summary>
    public IReadOnlyDictionary<int, int>? PickedCooldowns() => _cooldowns.Count == 0 ? null : _cooldowns;

    /// <summary>Puts back the conditions picked per skill.</summary>
    public void RestoreSkillConditions(IReadOnlyDictionary<int, SkillCondition> conditions) => _conditions = new(conditions);

    /// <summary>The conditions picked per skill; null when none is.</summary>
    public IReadOnlyDictionary<int, SkillCondition>? PickedConditions() => _conditions.Count == 0 ? null : _conditions;
}
