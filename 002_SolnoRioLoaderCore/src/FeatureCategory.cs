namespace SolnoRio.Loader.Core;

/// <summary>The headings the feature catalogue's pages sit under, in the order the settings tree shows them.</summary>
public enum FeatureCategory
{
    BotMode,
    Automatic,
    Security,
    Cheat,
    General,
}
