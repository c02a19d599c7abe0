namespace SolnoRio.Loader.Core;

/// <summary>
/// The message that hands the agent the character's gear sheet again: each piece's resistances as
/// read, for the agent to hold while the character plays.
/// </summary>
public static class GearResend
{
    /// <summary>The message body, serialized with <see cref="AgentClient.Json"/>.</summary>
    public static object Request(IReadOnlyList<GearSheetEntry> sheet) => new
    {
        schemaVersion = AgentClient.SchemaVersion,
        type = "gearSheet",
        entries = sheet.Select(entry => new
        {
            vnum = entry.VNum,
            entry.Rare,
            entry.Upgrade,
            entry.EquipType,
            entry.Resistance.Fire,
            entry.Resistance.Water,
            entry.Resistance.Light,
            entry.Resistance.Dark,
            entry.ReadOn,
        }),
    };
}
