using System.Globalization;

namespace SolnoRio.Loader.Core.GameData;

// The game's quest scripts. Each block opens with a "script <id>" line, and the
// numbered lines below it are its steps: a command and, mostly, a value.
public sealed record StoryCommand(string Command, int Value);

public static class QuestScriptTable
{
    // Every quest the scripts name, keyed by quest id, with the target and talk
    // read before it and the quest that follows it in the same script.
    public static Dictionary<int, QuestScriptEntry> Parse(string table)
    {
        ArgumentNullException.ThrowIfNull(table);

        var entries = new Dictionary<int, QuestScriptEntry>();
        var script = 0;          // Script being read.
        var followed = 0;        // Last "quest": the quest a "target" belongs to.
        var completed = 0;       // Last "q_complete": where this script leads.
        var talk = 0;            // Last "talk", handed to the next quest; 0 once taken.
        QuestTarget? activeTarget = null;

        foreach (var raw in table.Split('\n'))
        {
            // Splitting on null separators splits on any whitespace, so a CRLF line's trailing
            // '\r' is dropped and runs of spaces leave no empty parts.
            var parts = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // A missing, signed, non-numeric or overflowing field reads as 0, because
            // NumberStyles.None rejects signs and surrounding whitespace; "-5" gives 0.
            int Value(int index) => index < parts.Length &&
                int.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                ? value : 0;

            // A header clears all per-script state, so nothing read in one block carries into the
            // next. A non-numeric id gives script 0.
            if (parts.Length == 2 && parts[0] == "script")
            {
                script = int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var block)
                    ? block : 0;
                followed = 0;
                completed = 0;
                talk = 0;
                activeTarget = null;
                continue;
            }

            // A step line needs a numeric step number, a command and at least one value; shorter
            // or unnumbered lines are skipped.
            if (parts.Length < 3 || !int.TryParse(
                parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out _))
                continue;

            switch (parts[1])
            {
                case "quest":
                    if (Value(2) <= 0) break;
                    // Links the previous quest of the same script to this one, once. For example,
                    // "quest 10" then "quest 11" sets entry 10's Next to 11. A repeated id never
                    // links to itself.
                    if (followed != 0 && followed != Value(2) &&
                        entries.TryGetValue(followed, out var previous) &&
                        previous.Script == script && previous.Next == 0)
                    {
                        entries[followed] = previous with { Next = Value(2) };
                    }
                    followed = Value(2);
                    // TryAdd keeps the first entry for a quest id, so a quest named again later
                    // changes nothing but the following chain.
                    entries.TryAdd(followed, new(activeTarget, talk, 0, script, 0));
                    talk = 0;
                    completed = 0;
                    activeTarget = null;
                    break;
                case "talk":
                    talk = Value(2);
                    // A talk read after a q_complete is recorded once on the completed quest, then
                    // forgotten.
                    if (completed != 0 && entries.TryGetValue(completed, out var awaited))
                    {
                        entries[completed] = awaited with { TalkAfter = talk };
                        completed = 0;
                    }
                    break;
                case "target":
                    // A target without a positive fourth field is ignored.
                    if (Value(4) <= 0) break;
                    var targeted = new QuestTarget(Value(4), Value(2), Value(3));
                    // A target after a quest and before any q_complete belongs to that quest.
                    // Otherwise it is held for the next quest. Key 0 is never present, so a target
                    // before any quest is held.
                    if (completed == 0 && entries.TryGetValue(followed, out var earlier))
                        entries[followed] = earlier with { Target = targeted };
                    else
                        activeTarget = targeted;
                    break;
                case "q_complete":
                    if (Value(2) > 0) completed = Value(2);
                    break;
                default:
                    break;
            }
        }

        return entries;
    }

    // Every step of every script, keyed by script id and step number.
    public static Dictionary<(int Script, int Step), StoryCommand> Steps(string table)
    {
        ArgumentNullException.ThrowIfNull(table);

        var steps = new Dictionary<(int Script, int Step), StoryCommand>();
        var script = 0;

        foreach (var raw in table.Split('\n'))
        {
            var parts = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && parts[0] == "script")
            {
                script = int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var block)
                    ? block : 0;
                continue;
            }
            // Steps before the first valid header, or under id 0, are skipped. The value is
            // optional and reads as 0 when absent or not numeric.
            if (script <= 0 || parts.Length < 2 || !int.TryParse(
                parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var step))
                continue;
            var value = parts.Length > 2 && int.TryParse(
                parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var amount) ? amount : 0;
            // A repeated (script, step) pair keeps its first command.
            steps.TryAdd((script, step), new(parts[1], value));
        }
        return steps;
    }
}
