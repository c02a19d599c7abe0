/*
 * Picks a specialist card from the cards in an SpInventory, turns the chosen card into ordered
 * plan steps, and writes redacted diagnostics into a zip. SpChooser ranks the worn and stored
 * cards by upgrade, by element advantage over the monsters and by whether a card is already worn.
 * SpWorkflow.Plan lists steps that switch off the current card, wear the new one, optionally wear
 * a matching fairy, and then switch the new card on. Its other helpers decide waits, retry delays
 * and partner follow-ups around those steps. SupportReport passes each about line and log line
 * through Clean and reduces text settings to a placeholder.
 */
namespace SolnoRio.Loader.Core;

using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SolnoRio.Loader.Core.GameData;
using SolnoRio.Loader.Core.Scripting;

public static class SpChooser
{
    /// <summary>
    /// Bonus in upgrade points for a card whose element matches the wanted one. With it, a matching
    /// card outranks a plain card up to two upgrades higher and ties one exactly three higher,
    /// which then falls to the worn check and the VNum.
    /// </summary>
    public const int ElementWorthUpgrades = 3;

    public const int GuerrierCard = 901, RangerCard = 903, AssassinCard = 904, FireMageCard = 905, HolyMageCard = 906;

    /// <summary>
    /// ForEvents excludes this classOf value, so a card of this class never counts as a class
    /// match.
    /// </summary>
    private const int AnyClass = 31;

    /// <summary>
    /// Pairs element 1 with 2 and element 3 with 4. Any other input, including 0, gives 0, which
    /// ChooseCard treats as no element preference.
    /// </summary>
    public static int Beats(int element) => element switch { 1 => 2, 2 => 1, 3 => 4, 4 => 3, _ => 0 };

    public static int Choose(SpInventory inventory, IEnumerable<int> monsterElements,
        Func<int, int> elementOfCard, IEnumerable<GearResistance>? monsterResists = null)
        => ChooseCard(inventory, monsterElements, elementOfCard, monsterResists)?.VNum ?? 0;

    /// <summary>
    /// Sums each element's resistance over all the given gear and returns the element with the
    /// strictly lowest total. A null or empty list, or a tie for lowest, gives null. For example,
    /// totals 10, 0, 0, 5 tie at 0, so the result is null and the caller falls back to monster
    /// elements.
    /// </summary>
    public static int? LeastResisted(IEnumerable<GearResistance>? resists)
    {
        var known = (resists ?? Array.Empty<GearResistance>()).ToArray();
        if (known.Length == 0) { return null; }
        var ranked = Enumerable.Range(1, 4).Select(element => (element, suffered: known.Sum(resist => resist.For(element))))
            .OrderBy(entry => entry.suffered).ToArray();
        return ranked[0].suffered < ranked[1].suffered ? ranked[0].element : null;
    }

    public static SpCard? ChooseCard(SpInventory inventory, IEnumerable<int> monsterElements,
        Func<int, int> elementOfCard, IEnumerable<GearResistance>? monsterResists = null)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(monsterElements);
        ArgumentNullException.ThrowIfNull(elementOfCard);
        // The most frequent monster element in 1..4, with ties going to the lower number, or 0
        // when no element is in range. Elements 3, 3, 1, 1 give 1.
        var worst = monsterElements.Where(element => element is >= 1 and <= 4)
            .GroupBy(element => element).OrderByDescending(group => group.Count()).ThenBy(group => group.Key)
            .FirstOrDefault()?.Key ?? 0;
        // When the resistances single out one element, it wins over the counter to the commonest
        // monster element.
        var good = LeastResisted(monsterResists) ?? (worst != 0 ? Beats(worst) : 0);
        // An unworn FireMageCard sorts after every other card, so it is picked only when nothing
        // else is held.
        static int unwornFireMage(SpCard card) => card.VNum == FireMageCard && card.Place != SpPlace.Worn ? 1 : 0;
        // The worn card joins the stored ones. Ranking is by upgrade plus the element bonus, then
        // worn before stored, then lowest VNum. The result is null when the inventory holds no
        // card.
        return (inventory.Worn is null ? inventory.Cards : inventory.Cards.Prepend(inventory.Worn))
            .OrderBy(unwornFireMage)
            .ThenByDescending(card => card.Upgrade + (good != 0 && elementOfCard(card.VNum) == good
                                                          ? ElementWorthUpgrades
                                                          : 0))
            .ThenBy(card => card.Place != SpPlace.Worn ? 1 : 0).ThenBy(card => card.VNum)
            .FirstOrDefault();
    }

    /// <summary>
    /// A nonzero picked number wins whenever a card with that number is held, preferring the worn
    /// copy and then the highest upgrade. Otherwise event mode tries ForEvents, and ChooseCard's
    /// element ranking runs when that gives null or events is false.
    /// </summary>
    public static SpCard? ForFight(SpInventory inventory, int picked, bool events, int classMask,
        Func<int, int> classOf, IEnumerable<int> monsterElements, Func<int, int> elementOfCard,
        IEnumerable<GearResistance>? monsterResists = null)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        var pool = inventory.Worn is null ? inventory.Cards : inventory.Cards.Prepend(inventory.Worn);
        if (picked != 0
            && pool.Where(card => card.VNum == picked).OrderBy(card => card.Place != SpPlace.Worn ? 1 : 0)
                .ThenByDescending(card => card.Upgrade).FirstOrDefault() is { } owned)
            { return owned; }
        return (events ? ForEvents(inventory, classMask, classOf) : null)
            ?? ChooseCard(inventory, monsterElements, elementOfCard, monsterResists);
    }

    public static SpCard? ForEvents(SpInventory inventory, int classMask, Func<int, int>? classOf = null)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        var cards = inventory.Worn is null ? inventory.Cards : inventory.Cards.Prepend(inventory.Worn);
        // Only masks 2, 4 and 8 have preferred cards. For mask 4, a worn AssassinCard moves
        // AssassinCard ahead of RangerCard in the tiebreak order.
        var preferred = classMask switch
        {
            2 => new[] { GuerrierCard },
            4 => inventory.Worn?.VNum == AssassinCard
                ? new[] { AssassinCard, RangerCard } : new[] { RangerCard, AssassinCard },
            8 => new[] { HolyMageCard },
            _ => Array.Empty<int>(),
        };
        // Any other mask, including a combination of bits, returns null, so ForFight falls back to
        // ChooseCard.
        if (preferred.Length == 0) { return null; }
        int order(SpCard card)
        {
            var index = Array.IndexOf(preferred, card.VNum);
            return index < 0 ? preferred.Length : index;
        }
        // A FireMageCard qualifies only while worn. Other cards qualify if they are preferred or
        // if classOf gives a class that shares a bit with the mask and is not AnyClass. Upgrade is
        // compared first, so a higher-upgraded class match beats a preferred card. At equal
        // upgrade, a worn FireMageCard comes first.
        return cards.Where(card => card.VNum == FireMageCard
                ? card.Place == SpPlace.Worn
                : preferred.Contains(card.VNum)
                    || (classOf?.Invoke(card.VNum) is int type && type != AnyClass && (type & classMask) != 0))
            .OrderByDescending(card => card.Upgrade).ThenBy(card => card.VNum == FireMageCard ? -1 : order(card))
            .ThenBy(card => card.Place != SpPlace.Worn ? 1 : 0).ThenBy(card => card.VNum)
            .FirstOrDefault();
    }
}

public static class SpWorkflow
{
    /// <summary>
    /// Used both as the slot checked in the bag of type 8 and as the EquipType that marks fairies
    /// in the bag of type 0.
    /// </summary>
    public const int FairyEquipType = 10;

    private const int StepWaitMs = 0;

    public const int SwitchOnWaitMs = 6000;

    public const int SwitchOffCooldownMs = 10500;

    public const int CutWearsUnderBlows = 3;

    /// <summary>
    /// Returns a reason to postpone wearing, or null to go ahead. Being hit while underBlows is
    /// false waits as defending. Otherwise any skill on cooldown waits, and a null skill list never
    /// blocks.
    /// </summary>
    public static string? WearWaitsFor(bool hit, IReadOnlyList<SkillEntry>? skills, bool underBlows = true)
    {
        if (hit && !underBlows) { return "defending"; }
        return skills?.Any(skill => skill.OnCooldown) == true ? "skills recharging" : null;
    }

    public static bool WearCut(bool hit, bool barKept, bool settled) => hit && !barKept && !settled;

    /// <summary>
    /// With a script result, the wear counts as settled only if the script completed and look is
    /// positive. Without a result, any non-null look counts.
    /// </summary>
    public static bool WearSettled(ScriptResult? result, int? look)
        => result is not null ? result.Completed && look is > 0 : look is not null;

    /// <summary>
    /// Gives 5000 ms for two or fewer misses, including zero or negative counts. After that it is
    /// 60000 ms doubled per extra miss, with the shift capped at 4 and the result capped at 600000.
    /// Misses 3, 4, 5, 6 and 7 give 60000, 120000, 240000, 480000 and 600000 ms.
    /// </summary>
    public static long WearAgainAfterMs(int misses)
        => misses <= 2 ? 5000 : Math.Min(600000, 60000L << Math.Min(misses - 3, 4));

    /// <summary>
    /// A successful send or a wrong_state reason ends the partner step. unknown_target defers it to
    /// the next wear, and any other reason, including null, retries.
    /// </summary>
    public static PartnerNext AfterPartner(bool sent, string? reason)
        => sent || reason == "wrong_state" ? PartnerNext.Done
            : reason == "unknown_target" ? PartnerNext.WithNextWear : PartnerNext.Retry;

    public static PartnerNext? BeforePartner(ObservedField<PetContent?> mates)
    {
        ArgumentNullException.ThrowIfNull(mates);
        // Content that has not been observed yet, or that is null, is retried.
        if (!mates.HasValue || mates.Value is null) { return PartnerNext.Retry; }
        var partner = mates.Value.Partner;
        // Null means nothing is decided yet. That covers having no partner, and also (below) a
        // present partner whose Transformed is false or null.
        if (partner is null) { return null; }
        if (!partner.Present) { return PartnerNext.WithNextWear; }
        return partner.Transformed == true ? PartnerNext.Done : null;
    }

    /// <summary>
    /// Builds the steps that get card wanted worn and switched on. A swap happens when exact is a
    /// stored card or the worn card has a different VNum. A switched-on worn card is switched off
    /// first, and a fresh wear leaves the specialist off, so a switch-on step closes the plan. If
    /// wanted is already worn and transformed is true, only a fairy step can be added.
    /// </summary>
    public static ActionPlan Plan(IReadOnlyList<BagContent> bags, int wanted, bool transformed, int? fairyElement,
        GameNames names, SpCard? exact = null)
    {
        ArgumentNullException.ThrowIfNull(bags);
        ArgumentNullException.ThrowIfNull(names);
        var inventory = SpInventory.From(bags);
        var name = names.Item(wanted) ?? string.Create(CultureInfo.InvariantCulture, $"card {wanted}");
        var steps = new List<PlanStep>();
        var on = transformed;
        if (exact is { Place: not SpPlace.Worn } || inventory.Worn?.VNum != wanted)
        {
            // exact is used only when it is stored and has a non-negative slot. Otherwise the
            // first stored card with that VNum and a non-negative slot is used.
            var card = exact is not null && exact.Place != SpPlace.Worn && exact.Slot >= 0
                ? exact : inventory.Cards.FirstOrDefault(entry => entry.VNum == wanted && entry.Slot >= 0);
            if (card is null)
                { return new ActionPlan(Array.Empty<PlanStep>(), FormattableString.Invariant($"Cannot find {name} in the equipment or specialist tab.")); }
            var replacing = false;
            if (inventory.Worn is { } worn)
            {
                if (on)
                {
                    steps.Add(new PlanStep("spTransform", "Switch the worn card off", 0, 0, worn.VNum, 0, true));
                    on = false;
                }
                // Marks the wear step as replacing the worn card, whether or not that card was
                // switched on.
                replacing = true;
            }
            // A card in the specialist tab gets a use step; any other stored card gets a plain
            // wear step.
            steps.Add(card.Place == SpPlace.Specialist
                ? new PlanStep("use", $"Wear {name} from the specialist tab", 6, card.Slot, wanted, 0, false, replacing)
                : new PlanStep("wear", $"Wear {name}", 0, card.Slot, wanted, 0, false, replacing));
            on = false;
        }
        if (fairyElement is int element && AddFairy(bags, element, names, steps) is { } fairyFault)
            { return fairyFault; }
        if (!on)
            { steps.Add(new PlanStep("spTransform", $"Switch {name} on", 0, 0, wanted, SwitchOnWaitMs, false, true)); }
        return new ActionPlan(steps);
    }

    /// <summary>
    /// Adds nothing if the fairy in slot FairyEquipType of the type-8 bag already has the element.
    /// Otherwise it wears the fairy of that element with the highest Rate from the type-0 bag, and
    /// the first one found wins a tie. Nothing is added when no such fairy or bag exists.
    /// </summary>
    private static ActionPlan? AddFairy(IReadOnlyList<BagContent> bags, int element, GameNames names,
        List<PlanStep> steps)
    {
        var wornBag = bags.FirstOrDefault(bag => bag.Type == 8);
        var worn = wornBag?.Items.FirstOrDefault(item => item.Slot == FairyEquipType);
        if (worn is not null && names.Fairy(worn.VNum)?.Element == element) { return null; }
        var best = bags.FirstOrDefault(bag => bag.Type == 0)?.Items
            .Where(item => item.EquipType == FairyEquipType && names.Fairy(item.VNum) is { } info && info.Element == element)
            .Aggregate((ItemEntry?)null, (chosen, next) => chosen is null
                || names.Fairy(next.VNum)!.Rate > names.Fairy(chosen.VNum)!.Rate ? next : chosen);
        if (best is null) { return null; }
        steps.Add(new PlanStep("wear", $"Wear {names.Item(best.VNum) ?? $"fairy {best.VNum}"}", 0, best.Slot, best.VNum, StepWaitMs));
        return null;
    }
}

public static partial class SupportReport
{
    public const string Removed = "[removed]";

    public const int LogFiles = 2;

    private const int MinNameLength = 3;

    /// <summary>
    /// Creates the directory and then writes a zip named by the second. It holds about.txt,
    /// settings.json and the LogFiles newest loader-*.log files, and every about and log line
    /// passes through Clean with the known names. Returns the zip path.
    /// </summary>
    public static string Write(string directory, IReadOnlyList<string> about,
        IEnumerable<(string Key, SettingKind Kind, object? Value)> settings,
        IEnumerable<string> names, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(about);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(names);
        Directory.CreateDirectory(directory);
        var known = Known(names);
        // Newest first, the newest two.
        var logs = Directory.EnumerateFiles(directory, "loader-*.log")
            .OrderByDescending(File.GetLastWriteTimeUtc).Take(LogFiles).ToArray();
        var target = Path.Combine(directory,
            FormattableString.Invariant($"support-{now:yyyyMMdd-HHmmss}.zip"));
        using (var zip = ZipFile.Open(target, ZipArchiveMode.Create))
        {
            Add(zip, "about.txt", string.Join('\n', about.Select(line => Clean(line, known))) + "\n");
            Add(zip, "settings.json", Settings(settings));
            foreach (var path in logs)
            {
                // The log may still be open for writing elsewhere.
                using var source = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(source);
                var cleaned = new StringBuilder();
                while (reader.ReadLine() is { } line)
                    { cleaned.Append(Clean(line, known)).Append('\n'); }
                Add(zip, Path.GetFileName(path), cleaned.ToString());
            }
        }
        return target;
    }

    /// <summary>
    /// Keys are sorted ordinally. Toggle, number and choice values are kept as they are, and a text
    /// value becomes [text] only if it is a non-empty string, otherwise an empty string. Other
    /// kinds are dropped, and a repeated key keeps its last value.
    /// </summary>
    public static string Settings(IEnumerable<(string Key, SettingKind Kind, object? Value)> settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var values = new SortedDictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (key, kind, value) in settings)
        {
            switch (kind)
            {
                case SettingKind.Toggle or SettingKind.Number or SettingKind.Choice:
                    values[key] = value;
                    break;
                case SettingKind.Text:
                    values[key] = value as string is { Length: > 0 } ? "[text]" : string.Empty;
                    break;
            }
        }
        return JsonSerializer.Serialize(values, Indented) + "\n";
    }

    /// <summary>
    /// Known names are replaced first, case-insensitively and in the order Known gives. The regexes
    /// then remove name-like JSON values, webhook URLs, user folder names, mail addresses, dotted
    /// four-number groups, 17 to 20 digit numbers and long mixed tokens.
    /// </summary>
    public static string Clean(string line, IReadOnlyList<string> names)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(names);
        var cleaned = line;
        foreach (var name in names)
            { cleaned = cleaned.Replace(name, Removed, StringComparison.OrdinalIgnoreCase); }
        cleaned = NameField().Replace(cleaned, "\"$1\":\"" + Removed + "\"");
        cleaned = Webhook().Replace(cleaned, Removed);
        cleaned = UserFolder().Replace(cleaned, "$1" + Removed);
        cleaned = Mail().Replace(cleaned, Removed);
        cleaned = NetworkAddress().Replace(cleaned, Removed);
        cleaned = DiscordId().Replace(cleaned, Removed);
        return Token().Replace(cleaned, Removed);
    }

    /// <summary>
    /// Trims the names and drops any shorter than three characters. It then adds each name's
    /// JSON-escaped form so escaped occurrences in logs match too, removes case-insensitive
    /// duplicates and sorts longest first, so Annabel is replaced before Ann can split it.
    /// </summary>
    private static string[] Known(IEnumerable<string> names)
        => names.Select(name => name?.Trim() ?? string.Empty)
            .Where(name => name.Length >= MinNameLength)
            .SelectMany(name => new[] { name, JsonSerializer.Serialize(name)[1..^1] })
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(name => name.Length).ToArray();

    private static void Add(ZipArchive zip, string name, string content)
    {
        // Writes UTF-8 without a byte order mark. Disposing the writer flushes it and closes the
        // entry stream.
        using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(),
            new UTF8Encoding(false));
        writer.Write(content);
    }

    /// <summary>
    /// Matches a JSON string field whose key contains a word such as Name, Player or User but does
    /// not begin with a game-data word such as Map or Item. The key is kept as group 1 and the
    /// value is replaced. Escaped quotes inside the value are consumed, so playerName is redacted
    /// while itemName is not.
    /// </summary>
    [GeneratedRegex("\"((?![Mm]ap|[Ss]kill|[Ii]tem|[Mm]onster|[Nn]pc|[Ff]ile|[Pp]ipe|[Mm]ode|[Ee]vent|[Qq]uest)"
        + @"\w*(?:[Nn]ame|[Ss]ender|[Ff]rom|[Pp]layer|[Cc]haracter|[Ss]eller|[Ss]peaker|[Nn]ick|[Aa]ccount|[Ll]ogin|[Uu]ser)\w*)"
        + @"\""\s*:\s*\""(?:[^\""\\]|\\.)*\""")]
    private static partial Regex NameField();

    [GeneratedRegex(@"https?://(?:\w+\.)?discord(?:app)?\.com/api/webhooks/[^\s""]+", RegexOptions.IgnoreCase)]
    private static partial Regex Webhook();

    /// <summary>
    /// Keeps the Users or home prefix with its separators, including the doubled backslashes found
    /// in JSON, and removes only the path segment that follows.
    /// </summary>
    [GeneratedRegex(@"((?:Users|home)(?:\\\\|\\|/)+)[^\\/""\s]+", RegexOptions.IgnoreCase)]
    private static partial Regex UserFolder();

    [GeneratedRegex(@"[\w.+-]+@[\w-]+\.[\w.-]+")]
    private static partial Regex Mail();

    [GeneratedRegex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b")]
    private static partial Regex NetworkAddress();

    [GeneratedRegex(@"\b\d{17,20}\b")]
    private static partial Regex DiscordId();

    // Runs of 32 or more token characters mixing digits and letters.
    [GeneratedRegex(@"(?=[A-Za-z0-9_+=-]*\d)(?=[A-Za-z0-9_+=-]*[A-Za-z])[A-Za-z0-9_+=-]{32,}")]
    private static partial Regex Token();

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
}
