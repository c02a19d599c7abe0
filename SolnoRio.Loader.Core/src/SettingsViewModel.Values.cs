namespace SolnoRio.Loader.Core;

/// <summary>
/// The settings window's values as the rest of the loader reads them: live, by full key, from the
/// settings the person edits.
/// </summary>
public sealed partial class SettingsViewModel : ISettingValues
{
    Dictionary<string, SettingViewModel> _byKey;

    /// <summary>Every setting of every page by its full key; of two with one key, the last, as the profile saves it.</summary>
    Dictionary<string, SettingViewModel> ByKey => _byKey ??= AllSections
        .SelectMany(section => section.AllSettings)
        .GroupBy(setting => setting.Key, StringComparer.Ordinal)
        .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);

    public bool Toggle(string key) => ByKey.TryGetValue(key, out var setting) && setting.BoolValue;

    public string Choice(string key) => ByKey.TryGetValue(key, out var setting) ? setting.Choice ?? string.Empty : string.Empty;

    public int Number(string key) => ByKey.TryGetValue(key, out var setting) ? (int)setting.NumberValue : 0;

    public string Text(string key) => ByKey.TryGetValue(key, out var setting) ? setting.TextValue ?? string.Empty : string.Empty;
}
