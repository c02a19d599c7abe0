using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolnoRio.Loader.Core;

/// <summary>
/// One group of settings on a page. A group that holds the rotation picker can show the accounts of
/// the dashboard underneath it.
/// </summary>
public sealed class FeatureGroupViewModel : ObservableObject
{
    DashboardViewModel _dashboard;
    const string RotationKey = "combat.rotation";

    readonly string _title;
    public FeatureGroupViewModel(FeatureGroup definition, string sectionId)
    {
        _title = definition.Title;
        // The string passed in is the section id and the setting key joined by a dot. For example,
        // section "combat" and setting "rotation" give "combat.rotation", the form RotationKey and
        // the profile use.
        Settings = definition.Settings.Select(setting =>
            new SettingViewModel(sectionId + "." + setting.Key, setting)).ToList();

        // The rotation picker is where the accounts belong: when its choice changes, the list
        // underneath it may appear or disappear.
        foreach (var setting in Settings.Where(setting => setting.Key == RotationKey))
        {
            // Any property change on the picker re-announces ShowsSkillAccounts, not only a change
            // of its choice.
            setting.PropertyChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(ShowsSkillAccounts));
            };
        }
    }

    /// <summary>
    /// Translated each time it is read, so a language change only has to announce it again.
    /// </summary>
    public string Title => UiText.T(_title);

    public IReadOnlyList<SettingViewModel> Settings { get; }

    internal void LanguageChanged() => OnPropertyChanged(nameof(Title));

    public DashboardViewModel Dashboard
    {
        get => _dashboard;
        set
        {
            // No equality check: assigning the same dashboard still announces both properties.
            _dashboard = value;
            OnPropertyChanged(nameof(SkillAccounts));
            OnPropertyChanged(nameof(ShowsSkillAccounts));
        }
    }

    public bool HoldsTheRotation => Settings.Any(setting => setting.Key == RotationKey);

    /// <summary>
    /// The dashboard's clients, handed over as they stand, for the group that holds the rotation picker.
    /// </summary>
    public IEnumerable<GameClientProcess> SkillAccounts
        => HoldsTheRotation ? Dashboard?.Clients : null;

    /// <summary>
    /// The list is shown only when a dashboard is attached and the rotation is set to Manual.
    /// </summary>
    public bool ShowsSkillAccounts => Dashboard is not null &&
        Settings.Any(setting => setting.Key == RotationKey && setting.Choice == "Manual");
}

public sealed partial class SectionViewModel : ObservableObject
{
    [ObservableProperty]
    string _lockedReason = string.Empty;

    public SectionViewModel(FeatureSection definition)
    {
        Id = definition.Id;
        Definition = definition;
        Groups = definition.Groups.Select(group =>
            new FeatureGroupViewModel(group, definition.Id)).ToList();
        UiText.Changed += () =>
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(NotAvailableNote));
            // Notifying a property does not reach past the object holding it, so the groups are told
            // to announce their own titles again.
            foreach (var group in Groups) group.LanguageChanged();
        };
    }

    public string Id { get; }

    /// <summary>
    /// A page is locked while it carries a reason for it.
    /// </summary>
    public bool IsLocked => LockedReason.Length > 0;
    public FeatureSection Definition { get; }

    /// <summary>
    /// A category nothing reads yet: its toggles change the JSON file and nothing else happens, so the
    /// page tells that before the person relies on a setting.
    /// </summary>
    public bool IsNotAvailable => !Definition.Available;
    public string NotAvailableNote => UiText.T(
        "Not available yet: the settings of this page do nothing for now.");

    public string Title => UiText.T(Definition.Title);
    public string Subtitle => UiText.T(Definition.Subtitle);
    public string Icon => Id switch
    {
        "combat" => "⚔",
        "session" => "◉",
        "pickup" => "◈",
        "collect" => "✿",
        "items" => "⚗",
        "guard" => "◬",
        "activities" => "▷",
        "multibox" => "◍",
        "grouppts" => "◍",
        "inventory" => "▣",
        "fishing" => "⌁",
        "minigame" => "▷",
        "miniland" => "⌂",
        "tools" => "⚙",
        "accounts" => "☰",
        "updates" => "↻",
        "connection" => "⏻",
        "rejected" => "⊘",
        _ => "•"
    };
    public IReadOnlyList<FeatureGroupViewModel> Groups { get; }
    public IEnumerable<SettingViewModel> AllSettings => Groups.SelectMany(group => group.Settings);
    public SettingViewModel Find(string key) => AllSettings.FirstOrDefault(setting => setting.Key == key);

    /// <summary>
    /// IsLocked is derived from LockedReason, so it has to be announced whenever the reason
    /// changes.
    /// </summary>
    partial void OnLockedReasonChanged(string value) => OnPropertyChanged(nameof(IsLocked));
}

/// <summary>
/// One row of the window's own tree. Rows that are nothing but a name only group the pages under
/// them; selecting one opens the first of its pages that has a section.
/// </summary>
public sealed class SettingsNode : ObservableObject
{
    readonly string _title;

    public SettingsNode(string title, SectionViewModel section,
        IReadOnlyList<SettingsNode> children = null, FeatureCategory? category = null)
    {
        _title = title;
        Category = category;
        Section = section;
        Children = children ?? Array.Empty<SettingsNode>();
        UiText.Changed += () => OnPropertyChanged(nameof(Title));
    }

    /// <summary>
    /// Page rows take the section's title, which is already translated; heading rows translate
    /// their own.
    /// </summary>
    public string Title => Section?.Title ?? UiText.T(_title);
    public SectionViewModel Section { get; }
    public FeatureCategory? Category { get; }
    public IReadOnlyList<SettingsNode> Children { get; }
    public bool IsGroup => Section is null;
}

/// <summary>
/// The Settings tab's tree: one heading per category, each holding the pages of that category.
/// The tree follows the catalog's own parent links rather than a list written down here, so a page
/// nested one day lands where its parent does instead of as a stray row.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    [ObservableProperty]
    SettingsNode _selectedGroup;

    [ObservableProperty]
    SettingsNode _selectedPage;

    [ObservableProperty]
    SectionViewModel _selectedCategory;

    public ObservableCollection<SettingsNode> GroupPages { get; } = new();

    public SettingsViewModel(IEnumerable<SectionViewModel> categories)
    {
        ArgumentNullException.ThrowIfNull(categories);
        AllSections = categories.ToList();
        // Only one level of nesting is built. A child page is given no children of its own, so its
        // own children never appear in the tree.
        var children = AllSections
            .Where(section => section.Definition.ParentId is not null)
            .GroupBy(section => section.Definition.ParentId)
            .ToDictionary(group => group.Key,
                group => group.Select(section => new SettingsNode(
                    section.Definition.Title, section)).ToList());
        // Every category gets a heading, even one with no pages.
        Groups = new ObservableCollection<SettingsNode>(
            Enum.GetValues<FeatureCategory>().Select(category => new SettingsNode(
                TitleFor(category),
                null,
                AllSections.Where(section => section.Definition.Category == category &&
                                             section.Definition.ParentId is null)
                    .Select(section => new SettingsNode(section.Definition.Title, section,
                        ChildrenOf(section, children)))
                    .ToList(),
                category)));
        // Setting this runs OnSelectedGroupChanged, which fills GroupPages and selects the first
        // page with a section.
        SelectedGroup = Groups.FirstOrDefault(group => group.Category == FeatureCategory.BotMode)
                        ?? Groups.FirstOrDefault();
    }

    public IReadOnlyList<SectionViewModel> AllSections { get; }
    public ObservableCollection<SettingsNode> Groups { get; }
    public bool HasMultiplePages => GroupPages.Count > 1;

    /// <summary>
    /// Ids match without regard to case, so "Combat" finds "combat".
    /// </summary>
    public SectionViewModel Find(string id) => AllSections.FirstOrDefault(category =>
        string.Equals(category.Id, id, StringComparison.OrdinalIgnoreCase));

    static IReadOnlyList<SettingsNode> ChildrenOf(SectionViewModel section,
        Dictionary<string, List<SettingsNode>> children) =>
        children.TryGetValue(section.Id, out var found) ? found : new List<SettingsNode>();

    static string TitleFor(FeatureCategory category) => category switch
    {
        FeatureCategory.BotMode => "Bot Mode",
        FeatureCategory.Automatic => "Automatic",
        FeatureCategory.Security => "Security",
        FeatureCategory.Cheat => "Cheat",
        _ => "General",
    };

    partial void OnSelectedGroupChanged(SettingsNode value)
    {
        GroupPages.Clear();
        // The pages are cleared before the null check, so clearing the heading also empties the
        // page list.
        if (value is null) { OnPropertyChanged(nameof(HasMultiplePages)); return; }
        foreach (var page in value.Children) GroupPages.Add(page);
        OnPropertyChanged(nameof(HasMultiplePages));
        // Null when no child has a section, in which case SelectedCategory keeps its previous
        // value.
        SelectedPage = GroupPages.FirstOrDefault(page => page.Section is not null);
    }

    partial void OnSelectedPageChanged(SettingsNode value)
    {
        // A heading row or null leaves the shown section as it was.
        if (value?.Section is not null) SelectedCategory = value.Section;
    }

    partial void OnSelectedCategoryChanged(SectionViewModel value)
    {
        // This guard ends the loop page → category → page: once the selected page already shows
        // this section, nothing more is done.
        if (value is null || SelectedPage?.Section == value) return;

        var group = Groups.FirstOrDefault(candidate =>
            candidate.Children.Any(page => page.Section == value));
        // Only the pages directly under a heading are searched, so a nested section is selected
        // without the tree moving.
        if (group is null) return;
        // Switching the heading refills GroupPages and selects its first page, which briefly moves
        // SelectedCategory to that page's section. The lines below put the selection back on the
        // section that was asked for.
        if (SelectedGroup != group) SelectedGroup = group;

        var page = GroupPages.FirstOrDefault(candidate => candidate.Section == value);
        if (page is not null && SelectedPage != page) SelectedPage = page;
    }
}
