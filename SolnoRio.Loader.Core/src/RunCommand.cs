using System.Globalization;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The command line of one account's run without the window:
/// <c>--agent-run &lt;pid&gt;</c>, then the behaviours it runs and how long, and
/// <c>--confirm-send</c>, without which nothing is sent to the game and each act comes back
/// refused as "not_confirmed".
/// <list type="bullet">
/// <item><c>--seconds &lt;n&gt;</c>: stop after n seconds (1 to 86400); without it the run goes on until stopped.</item>
/// <item><c>--rest &lt;hp&gt;,&lt;mp&gt;</c>: sit down under these percentages (0 to 99; 0 turns one off).</item>
/// <item><c>--auto-use &lt;hp|mp|effect&gt;:&lt;item&gt;:&lt;threshold&gt;[:&lt;cooldown ms&gt;]</c>: one rule of <see cref="AutoUse"/>, repeatable, in priority order.</item>
/// <item><c>--pet-food</c>, <c>--pet-support</c>, <c>--bags</c>: feed the pet, order the pet and partner into the fight, tidy the bags.</item>
/// <item><c>--group</c>: walk to the bot's leader, or the game group's, and join it.</item>
/// <item><c>--resistance</c>: wear the gloves and boots that resist the fight, the usual pair again after it.</item>
/// </list>
/// A value out of range, a missing one, or an unknown flag is an <see cref="ArgumentException"/>.
/// </summary>
public sealed class RunCommand
{
    public int ProcessId { get; private set; }

    public bool ConfirmSend { get; private set; }

    public int? Seconds { get; private set; }

    /// <summary>The rest's HP and MP percentages; null when the character does not rest.</summary>
    public (int HpBelow, int MpBelow)? Rest { get; private set; }

    public IReadOnlyList<AutoUseRule> AutoUse => _autoUse;

    public bool PetFood { get; private set; }

    public bool PetSupport { get; private set; }

    public bool Bags { get; private set; }

    public bool Group { get; private set; }

    public bool Resistance { get; private set; }

    private readonly List<AutoUseRule> _autoUse = [];

    public static RunCommand Parse(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var command = new RunCommand();
        for (var i = 0; i < args.Count; i++)
        {
            var flag = args[i];
            string Value() => i + 1 < args.Count ? args[++i] : throw new ArgumentException($"{flag} needs a value.");
            switch (flag)
            {
                case "--agent-run" when command.ProcessId == 0:
                    command.ProcessId = Number(Value(), 1, int.MaxValue, "A process id");
                    break;
                case "--confirm-send":
                    command.ConfirmSend = true;
                    break;
                case "--seconds":
                    command.Seconds = Number(Value(), 1, 86_400, "--seconds");
                    break;
                case "--rest":
                    var rest = Value().Split(',');
                    if (rest.Length != 2) throw new ArgumentException("--rest takes <hp>,<mp>.");
                    command.Rest = (Number(rest[0], 0, 99, "--rest's HP"), Number(rest[1], 0, 99, "--rest's MP"));
                    break;
                case "--auto-use":
                    var rule = Value().Split(':');
                    if (rule.Length is < 3 or > 4 || !Enum.TryParse<AutoUseStat>(rule[0], true, out var stat) || !Enum.IsDefined(stat))
                        throw new ArgumentException("--auto-use takes <hp|mp|effect>:<item>:<threshold>[:<cooldown ms>].");
                    command._autoUse.Add(new AutoUseRule(stat, Number(rule[1], 0, int.MaxValue, "An item number"),
                        Number(rule[2], 0, int.MaxValue, "A threshold"),
                        rule.Length == 4 ? Number(rule[3], 0, int.MaxValue, "A cooldown") : AutoUseRule.DefaultCooldownMs).Checked());
                    break;
                case "--pet-food":
                    command.PetFood = true;
                    break;
                case "--pet-support":
                    command.PetSupport = true;
                    break;
                case "--bags":
                    command.Bags = true;
                    break;
                case "--group":
                    command.Group = true;
                    break;
                case "--resistance":
                    command.Resistance = true;
                    break;
                default:
                    throw new ArgumentException(flag == "--agent-run" ? "--agent-run is given once." : $"Unknown flag {flag}.");
            }
        }
        return command.ProcessId == 0 ? throw new ArgumentException("--agent-run <pid> names the game client's process.") : command;
    }

    private static int Number(string text, int least, int most, string what)
        => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value >= least && value <= most
            ? value : throw new ArgumentException(string.Create(CultureInfo.InvariantCulture, $"{what} is a number from {least} to {most}, not \"{text}\"."));
}
