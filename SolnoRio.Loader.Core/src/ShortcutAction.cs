namespace SolnoRio.Loader.Core;

/// <summary>What a global shortcut does: switch the bot mode, switch eco mode, or show the account.</summary>
public enum ShortcutAction
{
    BotMode,
    Eco,
    Show,
}
