using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Core;

/// <summary>
/// One setting on screen - its current value plus what every copy of it needs: its label and its
/// description (hover text) and, for a choice, its options.
/// </summary>
/// <remarks>
/// The views bind <em>this</em> rather than the value, and read the property their kind names:
/// <see cref="BoolValue"/> for a switch, <see cref="TextValue"/> for anything you type,
/// <see cref="Choice"/> for a choice, <see cref="NumberValue"/> for a slider. That is what lets one
/// shared template serve every page.
/// </remarks>
public sealed partial class SettingViewModel : ObservableObject
{
    /// <summary>
    /// Built once in the constructor and never replaced. A language change only rewrites each
    /// item's Text, so bindings to these instances survive the switch.
    /// </summary>
    private readonly IReadOnlyList<ChoiceItem> _choices;
    /// <summary>
    /// Null until UseNames runs. While it is null the hint stays empty and nothing is searched,
    /// because the model exists before the name tables load.
    /// </summary>
    private Func<GameNames>? _names;

    /// <summary>The longest list of matching names that appears under the search box.</summary>
    public const int NameMatchLimit = 8;

    /// <summary>The value of a switch.</summary>
    [ObservableProperty]
    private bool _boolValue;

    /// <summary>The value of anything typed, and the text of a read-only setting.</summary>
    [ObservableProperty]
    private string _textValue;

    /// <summary>The option chosen, as it is saved.</summary>
    [ObservableProperty]
    private string _choice;

    /// <summary>The value of a slider.</summary>
    [ObservableProperty]
    private decimal _numberValue;

    /// <summary>The names already in the value - one hovering above the box where it is typed.</summary>
    public string NameHint =>
        Definition.Names is not NameTable.None && _names is not null
            ? NumberListHint.Describe(TextValue, Definition.Names, _names())
            : string.Empty;

    /// <summary>
    /// Computed from NameHint, so it is raised alongside it in RefreshNameHint.
    /// </summary>
    public bool HasNameHint => NameHint.Length > 0;

    /// <summary>The box typed into, for narrowing <see cref="NameMatches"/> - never saved.</summary>
    [ObservableProperty]
    private string _nameSearch = string.Empty;

    /// <summary>Whether there is a name list to search at all.</summary>
    public bool HasNameSearch => Definition.Names is not NameTable.None;

    private IReadOnlyList<NameChoice> _nameMatches = [];

    /// <summary>The names that match <see cref="NameSearch"/>, each with the command that adds it.</summary>
    public IReadOnlyList<NameChoice> NameMatches => _nameMatches;

    /// <summary>Whether there are any - so the list can be hidden until there is something in it.</summary>
    public bool HasNameMatches => _nameMatches.Count > 0;

    /// <summary>Fills <see cref="NameMatches"/> in from <see cref="NameSearch"/> and the working list.</summary>
    private void RefreshNameMatches()
    {
        // Any table other than Monster, Map or Skill falls through to item names. Every search is
        // capped at NameMatchLimit, so at most 8 rows show.
        IReadOnlyList<NamedNumber> found = Definition.Names is NameTable.None || _names is null
            ? []
            : Definition.Names switch
            {
                NameTable.Monster => _names().SearchMonsterNames(NameSearch, NameMatchLimit),
                NameTable.Map => _names().SearchMapNames(NameSearch, NameMatchLimit),
                NameTable.Skill => _names().SearchSkillNames(NameSearch, NameMatchLimit),
                _ => _names().SearchItemNames(NameSearch, NameMatchLimit),
            };

        // Each command captures its own match's number. The label is formatted with the invariant
        // culture so it reads the same in every locale.
        _nameMatches = [.. found.Select(match => new NameChoice(
            string.Create(CultureInfo.InvariantCulture, $"{match.Name} ({match.Number})"),
            new RelayCommand(() => AddNumber(match.Number))))];

        // The list is a plain field, so both properties must be raised by hand or the view keeps
        // showing the old list.
        OnPropertyChanged(nameof(NameMatches));
        OnPropertyChanged(nameof(HasNameMatches));
    }

    /// <summary>Adds <paramref name="number"/> to the setting's value and clears the filter that found it.</summary>
    /// <param name="number">Number to add.</param>
    private void AddNumber(int number)
    {
        // Setting TextValue runs OnTextValueChanged, which refreshes the hint. Clearing NameSearch
        // then re-runs the search against an empty filter.
        TextValue = NumberListHint.Append(TextValue, number);
        NameSearch = string.Empty;
    }

    /// <summary>Raises the name hint's two properties and refreshes the matching names.</summary>
    internal void RefreshNameHint()
    {
        OnPropertyChanged(nameof(NameHint));
        OnPropertyChanged(nameof(HasNameHint));
        RefreshNameMatches();
    }

    /// <summary>Join a name table's names in once they are loaded - the model comes first.</summary>
    public void UseNames(Func<GameNames> source)
    {
        _names = source;
        RefreshNameHint();
    }

    /// <summary>
    /// The fields are set directly, not through the properties, so no change notification or
    /// partial hook fires while the model is being built.
    /// </summary>
    public SettingViewModel(string key, FeatureSetting definition)
    {
        Key = key;
        Definition = definition;
        _boolValue = definition.DefaultBool;
        _textValue = definition.DefaultText;
        _choice = definition.DefaultChoice;
        _numberValue = definition.DefaultNumber;
        _choices = DrawChoices();
        UiText.Changed += OnLanguageChanged;
    }

    /// <summary>The stable key this setting is saved under - never shown and never translated.</summary>
    public string Key { get; }

    public FeatureSetting Definition { get; }

    /// <summary>The setting's label, translated when the choice of language calls for it.</summary>
    public string Label => UiText.T(Definition.Label);

    /// <summary>Its description - hover text and the accessibility note.</summary>
    public string Description => UiText.T(Definition.Description);

    public bool IsToggle => Definition.Kind is SettingKind.Toggle;
    public bool IsText => Definition.Kind is SettingKind.Text;
    public bool IsSecret => Definition.Kind is SettingKind.Secret;
    public bool IsNumber => Definition.Kind is SettingKind.Number;

    /// <summary>A number's bounds, and its unit - the view writes these around the value itself.</summary>
    public decimal Minimum => Definition.Minimum;
    public decimal Maximum => Definition.Maximum;
    public string Unit => UiText.T(Definition.Unit);
    public bool IsChoice => Definition.Kind is SettingKind.Choice;
    public bool IsReadOnlySetting => Definition.Kind is SettingKind.ReadOnly;
    public bool IsAction => Definition.Kind is SettingKind.Action;

    /// <summary>What an action - a button - does. Null for every other kind.</summary>
    public System.Windows.Input.ICommand? ActionCommand { get; set; }

    public IReadOnlyList<string> Options => Definition.Options ?? [];

    /// <summary>Each option on screen and what it reads as - its text rewritten when the language changes.</summary>
    public IReadOnlyList<ChoiceItem> Choices => _choices;

    /// <summary>The choice currently showing - bound to the combo box, same shape as <see cref="Choice"/>.</summary>
    public ChoiceItem? SelectedChoice
    {
        // Null when Choice matches no option, for instance a default missing from Options. The
        // combo box then shows nothing.
        get => _choices.FirstOrDefault(item => item.Value == Choice);
        // A null from the combo box, as happens when its list is reset, is ignored so the saved
        // choice is not wiped.
        set { if (value is not null) Choice = value.Value; }
    }

    /// <summary>One stand-in for every option once - built here and never built again.</summary>
    private ChoiceItem[] DrawChoices() =>
        [.. Options.Select(option => new ChoiceItem(option, UiText.T(option)))];

    /// <summary>Read each option's translation afresh when the language changes - none rebuilt.</summary>
    private void OnLanguageChanged()
    {
        // Items are rewritten in place, so SelectedChoice still returns the same instance the
        // combo box holds.
        foreach (ChoiceItem item in _choices)
        {
            item.Text = UiText.T(item.Value);
        }

        // Options is not raised because option values never change; only each item's Text does.
        foreach (string property in ShownTextProperties)
        {
            OnPropertyChanged(property);
        }
    }

    /// <summary>The properties that print translated text - raised again when the language changes.</summary>
    public static IReadOnlyList<string> ShownTextProperties { get; } =
        [nameof(Label), nameof(Description), nameof(Unit)];

    /// <summary>The value as it is saved - told apart by what kind this is.</summary>
    public object GetValue() => Definition.Kind switch
    {
        SettingKind.Toggle => BoolValue,
        SettingKind.Number => (int)NumberValue,
        SettingKind.Choice => Choice,
        SettingKind.Secret or SettingKind.Action => string.Empty,
        _ => TextValue,
    };

    /// <summary>Takes a value read from disk - ignored when it is not what this setting is.</summary>
    public void SetValue(JsonElement value)
    {
        switch (Definition.Kind)
        {
            case SettingKind.Toggle when value.ValueKind is JsonValueKind.True or JsonValueKind.False:
                BoolValue = value.GetBoolean();
                break;
            case SettingKind.Number when value.ValueKind is JsonValueKind.Number && value.TryGetInt32(out var number):
                // The kind check alone is not enough: a number with a fraction or one outside the int
                // range is no whole number, and is ignored.
                NumberValue = number;
                break;
            // A saved option that is no longer offered is dropped and the current choice kept.
            case SettingKind.Choice
                when value.ValueKind is JsonValueKind.String
                    && Options.Contains(value.GetString() ?? string.Empty):
                Choice = value.GetString()!;
                break;
            // Secret and Action are never restored, matching GetValue, which saves them as empty
            // strings.
            case SettingKind.Text or SettingKind.ReadOnly
                when value.ValueKind is JsonValueKind.String:
                TextValue = value.GetString() ?? string.Empty;
                break;
        }
    }

    /// <summary>Sets the text a read-only setting shows - a status line, say.</summary>
    public void SetReadOnlyText(string text) => TextValue = text;

    /// <summary>
    /// Every keystroke in the search box re-runs the search.
    /// </summary>
    partial void OnNameSearchChanged(string value) => RefreshNameMatches();

    /// <summary>
    /// Only settings backed by a name table have a hint to recompute. For any other setting it is
    /// always empty.
    /// </summary>
    partial void OnTextValueChanged(string value)
    {
        if (Definition.Names is not NameTable.None)
        {
            RefreshNameHint();
        }
    }

    /// <summary>
    /// Keeps the combo box in step when Choice is set from disk or from code, not only from the box
    /// itself.
    /// </summary>
    partial void OnChoiceChanged(string value) => OnPropertyChanged(nameof(SelectedChoice));
}

/// <summary>One option in a choice setting as it reads on screen.</summary>
public sealed class ChoiceItem : ObservableObject
{
    private string _text;

    public ChoiceItem(string value, string text)
    {
        _text = text;
        Value = value;
    }

    /// <summary>The option itself, as it was written - what the setting is saved under.</summary>
    public string Value { get; }

    /// <summary>How it reads in the language chosen last - rewritten, not the instance.</summary>
    public string Text
    {
        get => _text;
        set => SetProperty(ref _text, value);
    }

    public override string ToString() => Text;
}
