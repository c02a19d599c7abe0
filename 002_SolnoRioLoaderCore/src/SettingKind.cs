namespace SolnoRio.Loader.Core;

/// <summary>What a setting holds, and so how it is shown and saved.</summary>
public enum SettingKind
{
    Toggle,
    Number,
    Choice,
    Text,
    Secret,
    Action,
    ReadOnly,
}
