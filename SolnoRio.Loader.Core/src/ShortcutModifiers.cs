namespace SolnoRio.Loader.Core;

/// <summary>The modifiers of a chord, with the values the OS's hot keys take.</summary>
[Flags]
public enum ShortcutModifiers
{
    None = 0,
    Alt = 1,
    Ctrl = 2,
    Shift = 4,
}
