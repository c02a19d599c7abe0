namespace SolnoRio.Loader.Core
{
    /// <summary>
    /// Use an item on yourself when a vital drops under a percentage, or an
    /// effect card runs out.
    /// </summary>
    public sealed record AutoUseRule(AutoUseStat Stat, int ItemVNum, int Threshold, int CooldownMs = AutoUseRule.DefaultCooldownMs)
    {
        /// <summary>What the built-in rows of Auto use's tables start from.</summary>
        public const int DefaultCooldownMs = 2000;
        public const int MinCooldownMs = 500;
        /// <summary>Ten minutes.</summary>
        public const int MaxCooldownMs = 600000;

        /// <summary>
        /// Checks the numbers the decider would otherwise read as a threshold
        /// always met, or a cooldown the seconds do not mean: a number nobody
        /// typed is not taken as typed.
        /// </summary>
        public AutoUseRule Checked()
        {
            // For an Effect rule, Threshold holds the card number, so it has no upper bound.
            if (ItemVNum < 1) throw new ArgumentException("An item number is 1 or more.");
            if (Stat == AutoUseStat.Effect ? Threshold < 1 : Threshold is < 1 or > 99)
                throw new ArgumentException(Stat == AutoUseStat.Effect
                    ? "An effect card number is 1 or more."
                    : "A threshold is 1 to 99 percent.");
            if (CooldownMs is < MinCooldownMs or > MaxCooldownMs)
                throw new ArgumentException(FormattableString.Invariant(
                    $"A cooldown is {MinCooldownMs} to {MaxCooldownMs} ms."));

            return this;
        }
    }

    /// <summary>
    /// What the engine asks for, with no rule in mind for a wait.
    /// </summary>
    public sealed record AutoUseDecision(EngineDecision Decision, int Rule);

    /// <summary>
    /// Decides whether a rule asks for an item, and which occurrence of the
    /// item is used.
    ///
    /// Items are looked for in the main bag, then the etc bag: the first entry
    /// with an amount left.
    /// </summary>
    public sealed class AutoUse
    {
        // Inventory's item context: BagContent.Type.
        private const int MainBag = 1;
        private const int EtcBag = 2;

        private readonly IReadOnlyList<AutoUseRule> _rules;
        /// <summary>
        /// Index-aligned with _rules. Starting at 0, every rule is ready at once for any nowMs of 0
        /// or more.
        /// </summary>
        private readonly long[] _readyAt;

        /// <exception cref="ArgumentException">
        /// A rule with an item, threshold or cooldown out of range.
        /// </exception>
        public AutoUse(IReadOnlyList<AutoUseRule> rules)
        {
            ArgumentNullException.ThrowIfNull(rules);
            // The first rule out of range throws and no engine is built. The copy keeps later
            // edits to the caller's list out.
            _rules = [.. rules.Select(rule => rule.Checked())];
            _readyAt = new long[_rules.Count];
        }

        /// <summary>
        /// The rules, in the order <see cref="Decide"/> offers them: the card
        /// behind a Use decision's rule index.
        /// </summary>
        public IReadOnlyList<AutoUseRule> Rules => _rules;

        /// <summary>
        /// Scans the rules in order; the first one needed, out of its cooldown
        /// and with its item left, is answered with a use of the item.
        ///
        /// <paramref name="nowMs"/>: the monotonic milliseconds the cooldown is
        /// measured on. <paramref name="effectsAgeMs"/>: how old
        /// <paramref name="effects"/> is.
        /// </summary>
        public AutoUseDecision Decide(
            VitalField hp, VitalField mp, IReadOnlyList<BagContent> bags, ActionContext context,
            long nowMs, EffectsContent? effects = null, long effectsAgeMs = 0)
        {
            ArgumentNullException.ThrowIfNull(hp);
            ArgumentNullException.ThrowIfNull(mp);
            ArgumentNullException.ThrowIfNull(bags);
            ArgumentNullException.ThrowIfNull(context);

            // A character with no HP left is dead: no rule is read.
            if (hp is { Validity: FieldValidity.Valid, Value: { Current: 0 } })
                return Idle("the character is dead");

            // Holds the cause from the last needed rule that could not act; later rules overwrite
            // earlier ones.
            var reason = "the vitals are above every threshold";
            for (var index = 0; index < _rules.Count; index++)
            {
                var rule = _rules[index];
                if (!Needed(rule, hp, mp, effects, effectsAgeMs)) continue;

                // A rule in cooldown or out of items yields to the next, so the list order is the
                // priority.
                if (nowMs < _readyAt[index])
                {
                    reason = "waiting for the cooldown";
                    continue;
                }

                if (Find(bags, rule.ItemVNum) is not ({ } type, { } slot))
                {
                    reason = FormattableString.Invariant($"no item {rule.ItemVNum} left in the bags");
                    continue;
                }

                // The cooldown does not start here. Until Used is called, the same rule is offered
                // again on every call.
                return new(EngineDecision.Act(
                    AgentActRequest.Use(context, type, slot, rule.ItemVNum), Why(rule)), index);
            }

            return Idle(reason);
        }

        /// <summary>
        /// Starts rule's cooldown at the moment the send has gone.
        /// </summary>
        public void Used(int rule, long nowMs)
        {
            // An index out of range, such as Idle's -1, is ignored.
            if (rule >= 0 && rule < _rules.Count)
                _readyAt[rule] = nowMs + _rules[rule].CooldownMs;
        }

        private static bool Needed(AutoUseRule rule, VitalField hp, VitalField mp, EffectsContent? effects, long effectsAgeMs)
        {
            if (rule.Stat == AutoUseStat.Effect)
                return effects is { } set &&
                    !set.Effects.Any(effect => effect.Card == rule.Threshold && Active(effect, effectsAgeMs));

            var vital = rule.Stat == AutoUseStat.Hp ? hp : mp;
            // An undecoded vital or a Max of 0 never triggers, so an unread bar is not taken for
            // an empty one.
            if (vital is not { Validity: FieldValidity.Valid, Value: { Max: > 0 } }) return false;
            if (vital.Value is not { } value) return false;

            // Widened to long so Current times 100 cannot overflow. Current 299, Max 1000,
            // threshold 30: 29900 < 30000, needed. At 300 they are equal, not needed.
            return value.Current * 100L < (long)rule.Threshold * value.Max;
        }

        /// <summary>
        /// An effect with no duration never runs out; any other is active while
        /// time is left on it once the age of the set is taken off.
        /// </summary>
        private static bool Active(EffectEntry effect, long ageMs) =>
            effect.DurationTenths == 0 || effect.RemainingMs - Math.Max(0L, ageMs) > 0;

        private static string Why(AutoUseRule rule) => rule.Stat == AutoUseStat.Effect
            ? FormattableString.Invariant($"effect {rule.Threshold} is not active: use item {rule.ItemVNum}")
            : FormattableString.Invariant($"{rule.Stat} below {rule.Threshold}%: use item {rule.ItemVNum}");

        private static AutoUseDecision Idle(string reason) => new(EngineDecision.Wait(reason), -1);

        /// <summary>
        /// The bag and slot of the item's first occurrence in the fixed
        /// context order, with an amount left.
        /// </summary>
        private static (int Type, int Slot)? Find(IReadOnlyList<BagContent> bags, int vnum)
        {
            foreach (var type in new[] { MainBag, EtcBag })
            {
                var bag = bags.FirstOrDefault(bag => bag.Type == type);
                // The main bag wins over the etc bag whatever the slot. Entries with no amount
                // left are passed over.
                if (bag?.Items.FirstOrDefault(entry => entry.VNum == vnum && entry.Quantity > 0) is { } entry)
                    return (type, entry.Slot);
            }

            return null;
        }
    }
}
