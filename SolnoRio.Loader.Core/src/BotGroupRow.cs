namespace SolnoRio.Loader.Core;

/// <summary>One row of the bot groups the dashboard lists.</summary>
public sealed class BotGroupRow;
