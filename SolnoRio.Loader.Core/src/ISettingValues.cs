namespace SolnoRio.Loader.Core;

/// <summary>
/// The settings the person edits, by their full key ("section.key", as "qol.shortcutBotMode"): what the
/// dashboard, the shortcuts and the runners read. A key no setting has reads as off, "", or 0; never null.
/// </summary>
public interface ISettingValues
{
    bool Toggle(string key);

    string Choice(string key);

    int Number(string key);

    string Text(string key);
}
