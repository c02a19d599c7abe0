namespace SolnoRio.Loader.Core;

/// <summary>
/// One setting of a page: its short key (the page's id and a dot go before it), the label and description the
/// screen shows, its kind and its default; a number's range and unit, a choice's options, and the game names a
/// list of numbers is typed from.
/// </summary>
public sealed record FeatureSetting(string Key, string Label, SettingKind Kind)
{
    public string Description { get; init; } = string.Empty;
    public bool DefaultBool { get; init; }
    public string DefaultText { get; init; } = string.Empty;
    public string DefaultChoice { get; init; } = string.Empty;
    public int DefaultNumber { get; init; }
    public int Minimum { get; init; }
    public int Maximum { get; init; }
    public string Unit { get; init; } = string.Empty;
    public IReadOnlyList<string>? Options { get; init; }
    public NameTable Names { get; init; }
}
