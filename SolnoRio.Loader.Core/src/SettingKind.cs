namespace SolnoRio.Loader.Core;

/// <summary>What a setting is on screen, and so which of its values is saved.</summary>
public enum SettingKind
{
    /// <summary>A switch.</summary>
    Toggle,
    /// <summary>Anything typed.</summary>
    Text,
    /// <summary>Typed and hidden; never saved.</summary>
    Secret,
    /// <summary>A whole number within its range.</summary>
    Number,
    /// <summary>One of its options.</summary>
    Choice,
    /// <summary>A line the loader writes, a status for instance; never saved.</summary>
    ReadOnly,
    /// <summary>A button; never saved.</summary>
    Action,
}
