namespace SolnoRio.Loader.Core;

/// <summary>
/// One bounded actuator request, validated before it leaves for the bridge.
/// </summary>
/// <param name="Action">The semantic action the bridge dispatches.</param>
/// <param name="Context">The scene the request applies to, echoed back for the adapter's stale-action check.</param>
/// <param name="Fields">Primitive-only parameters; no handlers, scripts, file paths or credentials.</param>
public sealed record AgentActRequest(
    string Action,
    ActionContext Context,
    IReadOnlyDictionary<string, object?> Fields)
{
    /// <summary>The largest map coordinate a walk can name; cells run 0 to 2048 in both axes.</summary>
    public const int MaxCoordinate = 2048;
    /// <summary>The first emote code a request may name.</summary>
    public const int FirstEmote = 973;
    /// <summary>The last emote code a request may name.</summary>
    public const int LastEmote = 999;
    /// <summary>The widest pet skill number the wire protocol carries in two bytes.</summary>
    public const int MaxPetSkill = 32767;
    /// <summary>
    /// Caps a shop buy's amount at 99, and also bounds the catalogue tab ShopOpen accepts, 0 to 99.
    /// </summary>
    public const int MaxShopAmount = 99;
    /// <summary>
    /// Two billion stays below int.MaxValue (2 147 483 647), so a capped price also fits a signed
    /// 32-bit number. ShopBuy and BazaarBuy both take maxPrice from 1 up to this.
    /// </summary>
    public const long MaxShopPrice = 2_000_000_000;

    /// <summary>The most gold a player may put on the table.</summary>
    public const long MaxExchangeGold = 100_000_000;
    /// <summary>A stack of a tradable item, from one to the fullest stack the client shows.</summary>
    public const int MaxExchangeAmount = 999;
    /// <summary>The most a bazaar buy may name.</summary>
    public const int MaxBazaarAmount = 999;

    /// <summary>Walks the character to a cell; the bridge's walker refuses a cell off the layout.</summary>
    public static AgentActRequest Walk(ActionContext context, int x, int y) => new(
        "walk",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["x"] = Within(x, 0, MaxCoordinate, nameof(x)),
            ["y"] = Within(y, 0, MaxCoordinate, nameof(y)),
        });

    /// <summary>
    /// Orders the active pet to the cell, or the partner when asked.
    /// </summary>
    public static AgentActRequest PetWalk(ActionContext context, int x, int y, bool partner = false)
    {
        // Here the coordinates are checked before the context, the reverse of Walk, so with both
        // wrong the coordinate error is the one thrown.
        var fields = new Dictionary<string, object?>
        {
            ["x"] = Within(x, 0, MaxCoordinate, nameof(x)),
            ["y"] = Within(y, 0, MaxCoordinate, nameof(y)),
        };
        // The "mate" key is written only for the partner; its absence is what leaves the order
        // with the pet.
        if (partner)
            fields["mate"] = "partner";
        return new AgentActRequest("petWalk", Checked(context), fields);
    }
              
    /// <summary>Starts the minigame's play on the window's Play button.</summary>
    public static AgentActRequest MinigameStart(ActionContext context) =>
        new("minigameStart", Checked(context), new Dictionary<string, object?>());
        
    /// <summary>
    /// True sends "press", false sends "release"; there is no third input state.
    /// </summary>
    public static AgentActRequest MinigamePlay(ActionContext context, bool press) => new(
        "minigamePlay",
        Checked(context),
        new Dictionary<string, object?> { ["input"] = press ? "press" : "release" });
        
    /// <summary>
    /// The dictionary initializer runs in order, so an unknown button throws before the level is
    /// looked at. Only "claim" carries a level, 1 to 5; every other button must pass 0, so a stray
    /// level is refused rather than dropped.
    /// </summary>
    public static AgentActRequest MinigameButton(ActionContext context, string button, int level) => new(
        "minigameButton",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["button"] = button is "enter" or "score" or "claim" or "continue" or "finish"
                ? button
                : throw new ArgumentOutOfRangeException(nameof(button)),
            ["level"] = button == "claim"
                ? Within(level, 1, 5, nameof(level))
                : level == 0 ? 0 : throw new ArgumentOutOfRangeException(nameof(level))
        });

    /// <summary>
    /// Only the four arrow names pass. Down and up are separate requests: true sends "down", false
    /// sends "up".
    /// </summary>
    public static AgentActRequest MinigameKey(ActionContext context, string key, bool down) => new(
        "minigameKey",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["key"] = key is "left" or "up" or "right" or "down"
                ? key
                : throw new ArgumentOutOfRangeException(nameof(key)),
            ["press"] = down ? "down" : "up"
        });
        
    /// <summary>Casts a servant skill on a monster, without a cell.</summary>
    public static AgentActRequest CastOnMonster(ActionContext context, int castId, int monsterId) => new(
        "cast",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["castId"] = Within(castId, 0, MaxPetSkill, nameof(castId)),
            ["target"] = "monster",
            ["targetId"] = Within(monsterId, 1, int.MaxValue, nameof(monsterId))
        });
        
    /// <summary>Casts a servant skill on a monster at a cell, the way an area skill is cast.</summary>
    public static AgentActRequest CastOnMonsterCell(ActionContext context, int castId, int monsterId, int x, int y) => new(
        "cast",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["castId"] = Within(castId, 0, MaxPetSkill, nameof(castId)),
            ["target"] = "monster",
            ["targetId"] = Within(monsterId, 1, int.MaxValue, nameof(monsterId)),
            ["x"] = Within(x, 0, MaxCoordinate, nameof(x)),
            ["y"] = Within(y, 0, MaxCoordinate, nameof(y))
        });
        
    /// <summary>Casts a servant skill on a player.</summary>
    public static AgentActRequest CastOnPlayer(ActionContext context, int castId, int playerId) =>
        CastOn(context, castId, "player", playerId);

    /// <summary>Casts a servant skill on an NPC.</summary>
    public static AgentActRequest CastOnNpc(ActionContext context, int castId, int npcId) =>
        CastOn(context, castId, "npc", npcId);
    
    /// <summary>
    /// Shared by CastOnPlayer and CastOnNpc, which pass fixed target names; the target is not
    /// checked here, so any new caller must pass one of those fixed names itself.
    /// </summary>
    private static AgentActRequest CastOn(ActionContext context, int castId, string target, int id) => new(
        "cast",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["castId"] = Within(castId, 0, MaxPetSkill, nameof(castId)),
            ["target"] = target,
            ["targetId"] = Within(id, 1, int.MaxValue, nameof(id))
        });
        
    /// <summary>Casts a servant skill on itself, without a cell.</summary>
    public static AgentActRequest CastOnSelf(ActionContext context, int castId) => new(
        "cast",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["castId"] = Within(castId, 0, MaxPetSkill, nameof(castId)),
            ["target"] = "self"
        });

    /// <summary>Casts a servant skill on itself at a cell, the way an area skill is cast.</summary>
    public static AgentActRequest CastOnSelfAtCell(ActionContext context, int castId, int x, int y) => new(
        "cast",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["castId"] = Within(castId, 0, MaxPetSkill, nameof(castId)),
            ["target"] = "self",
            ["x"] = Within(x, 0, MaxCoordinate, nameof(x)),
            ["y"] = Within(y, 0, MaxCoordinate, nameof(y))
        });
        
    /// <summary>
    /// Picks up one drop by its server id, 1 or above.
    /// </summary>
    public static AgentActRequest Pickup(ActionContext context, int dropId) => new(
        "pickup",
        Checked(context), new Dictionary<string, object?> { ["dropId"] = Within(dropId, 1, int.MaxValue, nameof(dropId)) }
        );

    /// <summary>
    /// Uses one inventory item, by the slot the wire names it by rather than a catalogue id. An
    /// emptyWornSlot names the worn slot, 0 to 17, the item is to take; without it the bridge
    /// chooses among the slots the item allows.
    /// </summary>
    public static AgentActRequest Use(ActionContext context, int bag, int slot, int vnum, int? emptyWornSlot = null) => new(
        "use",
        Checked(context),
        WithEmptyWornSlot(
            emptyWornSlot,
            new Dictionary<string, object?>
            {
                ["bag"] = bag is 0 or 1 or 2 or 3 or 6 or 7 or 9 ? bag : throw new ArgumentOutOfRangeException(nameof(bag)),
                ["slot"] = Within(slot, 0, 1023, nameof(slot)),
                ["vnum"] = Within(vnum, 1, int.MaxValue, nameof(vnum))
            })
    );

    /// <summary>
    /// Uses an item on the pet that is out, by the bag slot rather than the pet's id; a mount is refused.
    /// </summary>
    public static AgentActRequest UseOnPet(ActionContext context, int bag, int slot, int vnum) => new(
        "use",
        Checked(context),
        new Dictionary<string, object?>(Use(context,
            bag is CharacterSnapshot.MountBag
                ? throw new ArgumentOutOfRangeException(nameof(bag), "a mount is not used on the pet")
                : bag, slot, vnum).Fields) { ["onPet"] = true }
    );

    /// <summary>Moves one bag slot's stack to another slot within the same bag, or onto the same item to pile the two together.</summary>
    public static AgentActRequest ItemMove(ActionContext context, int bag, int slot, int vnum, int amount, int toSlot) => new(
        "itemMove",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["bag"] = bag is 0 or 1 or 2 or 3 or 6 or 7 ? bag : throw new ArgumentOutOfRangeException(nameof(bag)),
            ["slot"] = Within(slot, 0, 1023, nameof(slot)),
            ["vnum"] = Within(vnum, 1, int.MaxValue, nameof(vnum)),
            ["amount"] = Within(amount, 1, MaxExchangeAmount, nameof(amount)),
            ["toSlot"] = toSlot == slot ? throw new ArgumentOutOfRangeException(nameof(toSlot), "must differ from the slot") : Within(toSlot, 0, 1023, nameof(toSlot))
        });

    /// <summary>
    /// Puts an item on a partner; mate is 1 to 16. Unlike Wear, no worn slot can be named.
    /// </summary>
    public static AgentActRequest WearOnPartner(ActionContext context, int slot, int vnum, int mate) => new(
        "wear",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["slot"] = Within(slot, 0, 1023, nameof(slot)),
            ["vnum"] = Within(vnum, 1, int.MaxValue, nameof(vnum)),
            ["mate"] = Within(mate, 1, 16, nameof(mate))
        });

    /// <summary>Puts an equipment item on, optionally naming the worn slot (0 to 17) it is to take.</summary>
    public static AgentActRequest Wear(ActionContext context, int slot, int vnum, int? emptyWornSlot = null) => new(
        "wear",
        Checked(context),
        WithEmptyWornSlot(
            emptyWornSlot,
            new Dictionary<string, object?>
            {
                ["slot"] = Within(slot, 0, 1023, nameof(slot)),
                ["vnum"] = Within(vnum, 1, int.MaxValue, nameof(vnum))
            })
        );

    /// <summary>
    /// Adds the key to the given dictionary and returns that same instance. A null slot leaves the
    /// key out entirely, which is what lets the bridge pick among the item's allowed slots; a given
    /// slot must be 0 to 17.
    /// </summary>
    private static Dictionary<string, object?> WithEmptyWornSlot(int? slot, Dictionary<string, object?> fields)
    {
        if (slot is { } worn)
            fields["emptyWornSlot"] = Within(worn, 0, 17, nameof(slot));
        return fields;
    }
            
    /// <summary>
    /// The equip type travels under the "slot" key and shares the worn-slot range 0 to 17 that
    /// emptyWornSlot uses in Wear and Use.
    /// </summary>
    public static AgentActRequest Remove(ActionContext context, int equipType, int vnum) => new(
        "remove",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["slot"] = Within(equipType, 0, 17, nameof(equipType)),
            ["vnum"] = Within(vnum, 1, int.MaxValue, nameof(vnum))
        });
               
    /// <summary>Transforms with the specialist card of the given item number.</summary>
    public static AgentActRequest SpTransform(ActionContext context, int vnum) => new(
        "spTransform",
        Checked(context),
        new Dictionary<string, object?> { ["vnum"] = Within(vnum, 1, int.MaxValue, nameof(vnum)) });
               
    /// <summary>
    /// Sends no "with" key; RestAlone and RestMates are the sit variants that add one.
    /// </summary>
    public static AgentActRequest Rest(ActionContext context, bool sit) => new(
        "rest",
        Checked(context),
        new Dictionary<string, object?> { ["posture"] = sit ? "sit" : "stand" });

    /// <summary>
    /// Sits down alone, without the mates.
    /// </summary>
    public static AgentActRequest RestAlone(ActionContext context) => new(
        "rest",
        Checked(context),
        new Dictionary<string, object?> { ["posture"] = "sit", ["with"] = "self" });

    /// <summary>
    /// Sits the character down together with its mates.
    /// </summary>
    public static AgentActRequest RestMates(ActionContext context) => new(
        "rest",
        Checked(context),
        new Dictionary<string, object?> { ["posture"] = "sit", ["with"] = "mates" });

    /// <summary>
    /// Unlike Use, bag 9 is not accepted here, and the amount shares the 999 cap of a tradable
    /// stack.
    /// </summary>
    public static AgentActRequest ItemDrop(ActionContext context, int bag, int slot, int vnum, int amount) => new(
        "itemDrop",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["bag"] = bag is 0 or 1 or 2 or 3 or 6 or 7 ? bag : throw new ArgumentOutOfRangeException(nameof(bag)),
            ["slot"] = Within(slot, 0, 1023, nameof(slot)),
            ["vnum"] = Within(vnum, 1, int.MaxValue, nameof(vnum)),
            ["amount"] = Within(amount, 1, MaxExchangeAmount, nameof(amount))
        });
              
    /// <summary>
    /// Moves a stack between bags with one action. The pairs are fixed rather than guessed: an equipment item moves to
    /// a costume or specialist bag and back, and a mount moves between the main bag and the mount inventory.
    /// </summary>
    public static AgentActRequest BagMove(ActionContext context, int bag, int slot, int vnum, int toBag, int toSlot) => new(
        "bagMove",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["bag"] = (bag, toBag) switch
            {
                (0, 6 or 7) or (6 or 7, 0) or (1, 9) or (9, 1) => bag,
                _ => throw new ArgumentOutOfRangeException(nameof(bag),
                    "moves between the equipment bag and its specialist or costume tab, or a mount between the main bag and the mount inventory, only"),
            },
            ["slot"] = Within(slot, 0, 1023, nameof(slot)),
            ["vnum"] = Within(vnum, 1, int.MaxValue, nameof(vnum)),
            ["toBag"] = toBag,
            ["toSlot"] = Within(toSlot, 0, 1023, nameof(toSlot))
        });

    /// <summary>
    /// Emote codes run 973 to 999 inclusive, 27 codes in all; anything outside throws.
    /// </summary>
    public static AgentActRequest Emote(ActionContext context, int code) => new(
        "emote",
        Checked(context), new Dictionary<string, object?> { ["emote"] = Within(code, FirstEmote, LastEmote, nameof(code)) });

    /// <summary>
    /// Answers the question a dialog carries, the YES or the NO the player would press. The
    /// sequence quotes the dialog frame's and is refused at zero, so an answer is never applied
    /// to another question.
    /// </summary>
    public static AgentActRequest DialogAnswer(ActionContext context, bool accept, long sequence) => new(
        "dialogAnswer",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["answer"] = accept ? "accept" : "deny",
            ["dialogSequence"] = Within(sequence, 1, uint.MaxValue, nameof(sequence)),
        });

    /// <summary>
    /// Takes the nearest portal.
    /// </summary>
    public static AgentActRequest Portal(ActionContext context) => new("portal", Checked(context), new Dictionary<string, object?>());

    /// <summary>
    /// Enters the Time Space dungeon, confirming its question when asked to.
    /// </summary>
    public static AgentActRequest TimeSpaceEnter(ActionContext context, bool confirm) => new(
        "timeSpaceEnter",
        Checked(context),
        new Dictionary<string, object?> { ["confirm"] = confirm });

    /// <summary>
    /// Claims the reward of the finished Time Space dungeon.
    /// </summary>
    public static AgentActRequest TimeSpaceClaim(ActionContext context) =>
        new("timeSpaceClaim", Checked(context), new Dictionary<string, object?>());

    /// <summary>
    /// Asks to leave the Time Space dungeon.
    /// </summary>
    public static AgentActRequest TimeSpaceLeave(ActionContext context) =>
        new("timeSpaceLeave", Checked(context), new Dictionary<string, object?>());

    /// <summary>Targets a seen monster, player or NPC by its server id.</summary>
    public static AgentActRequest Target(ActionContext context, string target, int id) => new(
        "target",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["target"] = target is "monster" or "player" or "npc" ? target : throw new ArgumentOutOfRangeException(nameof(target)),
            ["targetId"] = Within(id, 1, int.MaxValue, nameof(id))
        });

    /// <summary>Sends a taught pet skill to a target, optionally at a cell.</summary>
    public static AgentActRequest PetSkill(ActionContext context, int skill, string target, int id, Position? cell = null) => new(
        "petSkill",
        Checked(context),
        WithCell(
        cell,
        new Dictionary<string, object?>
        {
            ["skill"] = Within(skill, 0, MaxPetSkill, nameof(skill)),
            ["target"] = target is "monster" or "player" or "npc" ? target : throw new ArgumentOutOfRangeException(nameof(target)),
            ["targetId"] = Within(id, 1, int.MaxValue, nameof(id))
        }
        ));

    /// <summary>Orders the pet, or the partner, to attack a monster.</summary>
    public static AgentActRequest MateAttack(ActionContext context, bool partner, int monsterId) => new(
        "mateAttack",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["mate"] = partner ? "partner" : "pet",
            ["targetId"] = Within(monsterId, 1, int.MaxValue, nameof(monsterId))
        });

    /// <summary>Switches the partner's specialist card; "on" is sent only when asked for.</summary>
    public static AgentActRequest PartnerSpecialist(ActionContext context, bool on = false) => new(
        "partnerSpecialist",
        Checked(context),
        on
            ? new Dictionary<string, object?> { ["on"] = true }
            : new Dictionary<string, object?>());

    /// <summary>
    /// Same contract as WithEmptyWornSlot: it fills and returns the given dictionary, and a null
    /// cell adds no coordinates at all. The names are literals because the values come from the
    /// cell, not from parameters of their own.
    /// </summary>
    private static Dictionary<string, object?> WithCell(Position? cell, Dictionary<string, object?> fields)
    {
        if (cell is not null)
        {
            fields["x"] = Within(cell.X, 0, MaxCoordinate, "x");
            fields["y"] = Within(cell.Y, 0, MaxCoordinate, "y");
        }
        return fields;
    }

    /// <summary>Asks for the raid list the party button shows.</summary>
    public static AgentActRequest RaidList(ActionContext context) =>
        new("raidList", Checked(context), new Dictionary<string, object?>());

    /// <summary>Invites a player to the raid by the server id the list gave them, without opening the party menu.</summary>
    public static AgentActRequest RaidInvite(ActionContext context, int id) => new(
        "raidInvite",
        Checked(context),
        new Dictionary<string, object?> { ["targetId"] = Within(id, 1, int.MaxValue, nameof(id)) });

    /// <summary>Triggers a taught partner skill, optionally at a cell.</summary>
    public static AgentActRequest PartnerSkill(ActionContext context, int skill, Position? cell = null) => new(
        "partnerSkill",
        Checked(context),
        WithCell(
            cell,
            new Dictionary<string, object?> { ["skill"] = Within(skill, 0, 15, nameof(skill)) }
        ));

    /// <summary>Triggers a taught partner skill on a monster, by its server id.</summary>
    public static AgentActRequest PartnerSkillOn(ActionContext context, int skill, int monsterId) => new(
        "partnerSkill",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["skill"] = Within(skill, 0, 15, nameof(skill)),
            ["targetId"] = Within(monsterId, 1, int.MaxValue, nameof(monsterId))
        });

    /// <summary>Registers for an event through the dialog of the given sequence.</summary>
    public static AgentActRequest EventRegister(ActionContext context, long sequence) => new(
        "eventRegister",
        Checked(context),
        new Dictionary<string, object?> { ["dialogSequence"] = Within(sequence, 1, uint.MaxValue, nameof(sequence)) });

    /// <summary>Opens an NPC dialog by its server id, without walking the avatar to a cell first.</summary>
    public static AgentActRequest NpcRequest(ActionContext context, int npcId) => new(
        "npcRequest",
        Checked(context),
        new Dictionary<string, object?> { ["npcId"] = Within(npcId, 1, int.MaxValue, nameof(npcId)) });

    /// <summary>Opens a merchant NPC's catalogue on the given tab.</summary>
    public static AgentActRequest ShopOpen(ActionContext context, int npcId, int tab) => new(
        "shopOpen",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["npcId"] = Within(npcId, 1, int.MaxValue, nameof(npcId)),
            ["tab"] = Within(tab, 0, MaxShopAmount, nameof(tab))
        });

    /// <summary>
    /// Buys one slot of the open catalogue. The vnum and amount are the caller's to name, and the
    /// maxPrice caps what the buy will pay.
    /// </summary>
    public static AgentActRequest ShopBuy(ActionContext context, int npcId, int slot, int vnum, int amount, long maxPrice) => new(
        "shopBuy",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["npcId"] = Within(npcId, 1, int.MaxValue, nameof(npcId)),
            ["slot"] = Within(slot, 0, 1023, nameof(slot)),
            ["vnum"] = Within(vnum, 1, int.MaxValue, nameof(vnum)),
            ["amount"] = Within(amount, 1, MaxShopAmount, nameof(amount)),
            ["maxPrice"] = Within(maxPrice, 1, MaxShopPrice, nameof(maxPrice))
        });

    /// <summary>
    /// Searches the bazaar for one to sixteen item numbers.
    /// </summary>
    public static AgentActRequest BazaarSearch(ActionContext context, IReadOnlyList<int> vnums)
    {
        // Checked before Count is read, so a null list throws ArgumentNullException rather than
        // NullReferenceException.
        ArgumentNullException.ThrowIfNull(vnums);
        // One to sixteen entries, each at least 1. Duplicates are not refused and are sent as
        // given.
        if (vnums.Count is < 1 or > 16 || vnums.Any(vnum => vnum < 1))
            throw new ArgumentOutOfRangeException(nameof(vnums), "A bazaar search names 1 to 16 item numbers.");
        // ToArray copies the list, so changing the caller's list afterwards does not change the
        // request.
        return new AgentActRequest(
            "bazaarSearch",
            Checked(context),
            new Dictionary<string, object?> { ["vnums"] = vnums.ToArray() });
    }

    /// <summary>
    /// Buys one specific offer. The item and amount repeat it, and the maxPrice caps what the buy
    /// will pay.
    /// </summary>
    public static AgentActRequest BazaarBuy(ActionContext context, long offerId, int vnum, int amount, long maxPrice) => new(
        "bazaarBuy",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["offerId"] = offerId is >= 1 and <= 999_999_999_999
                ? offerId
                : throw new ArgumentOutOfRangeException(nameof(offerId)),
            ["vnum"] = Within(vnum, 1, int.MaxValue, nameof(vnum)),
            ["amount"] = Within(amount, 1, MaxBazaarAmount, nameof(amount)),
            ["maxPrice"] = Within(maxPrice, 1, MaxShopPrice, nameof(maxPrice)),
        });

    /// <summary>
    /// Asks what the item in the named worn (0 to 17) or inventory (0 to 1023) slot is.
    /// </summary>
    public static AgentActRequest ItemInfo(ActionContext context, bool worn, int slot) => new(
        "itemInfo",
        Checked(context),
        new Dictionary<string, object?> { ["worn"] = worn, ["slot"] = Within(slot, 0, worn ? 17 : 1023, nameof(slot)) });

    /// <summary>
    /// Asks another player, by server id, for an exchange.
    /// </summary>
    public static AgentActRequest ExchangeRequest(ActionContext context, int playerId) => new(
        "exchangeRequest",
        Checked(context),
        new Dictionary<string, object?> { ["playerId"] = Within(playerId, 1, int.MaxValue, nameof(playerId)) });

    /// <summary>
    /// Offers gold alone to the open exchange: not below zero, not above a hundred million.
    /// </summary>
    public static AgentActRequest ExchangeOffer(ActionContext context, int playerId, long gold) => new(
        "exchangeOffer",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["playerId"] = Within(playerId, 1, int.MaxValue, nameof(playerId)),
            ["gold"] = Within(gold, 0, MaxExchangeGold, nameof(gold))
        });

    /// <summary>
    /// Offers gold and a stack of an item from the main or etc bag to the open exchange.
    /// </summary>
    public static AgentActRequest ExchangeOffer(
        ActionContext context, int playerId, long gold, int bag, int slot, int vnum, int amount) => new(
        "exchangeOffer",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["playerId"] = Within(playerId, 1, int.MaxValue, nameof(playerId)),
            ["gold"] = Within(gold, 0, MaxExchangeGold, nameof(gold)),
            ["bag"] = bag is 1 or 2 ? bag : throw new ArgumentOutOfRangeException(nameof(bag), bag, "Only a main or etc bag stack is offered."),
            ["slot"] = Within(slot, 0, 1023, nameof(slot)),
            ["vnum"] = Within(vnum, 1, int.MaxValue, nameof(vnum)),
            ["amount"] = Within(amount, 1, MaxExchangeAmount, nameof(amount))
        });

    /// <summary>
    /// Confirms the open exchange, guarded by the partner's gold figure as the player saw it, so a
    /// change in what was offered is never confirmed unseen.
    /// </summary>
    public static AgentActRequest ExchangeConfirm(ActionContext context, int playerId, long partnerGold) => new(
        "exchangeConfirm",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["playerId"] = Within(playerId, 1, int.MaxValue, nameof(playerId)),
            ["partnerGold"] = Within(partnerGold, 0, MaxExchangeGold, nameof(partnerGold))
        });

    /// <summary>
    /// Cancels the open exchange.
    /// </summary>
    public static AgentActRequest ExchangeCancel(ActionContext context, int playerId) => new(
        "exchangeCancel",
        Checked(context),
        new Dictionary<string, object?> { ["playerId"] = Within(playerId, 1, int.MaxValue, nameof(playerId)) });

    /// <summary>Closes or claims the event mall.</summary>
    public static AgentActRequest NosMall(ActionContext context, bool close) => new(
        "nosmall",
        Checked(context),
        new Dictionary<string, object?> { ["step"] = close ? "close" : "claim" });

    /// <summary>
    /// Opens the event mall window.
    /// </summary>
    public static AgentActRequest NosMallOpen(ActionContext context) => new(
        "nosmall",
        Checked(context),
        new Dictionary<string, object?> { ["step"] = "open" });

    /// <summary>Claims a chosen reward of a dialog's quest by its slot.</summary>
    public static AgentActRequest QuestReward(ActionContext context, int slot) => new(
        "questReward",
        Checked(context),
        new Dictionary<string, object?> { ["slot"] = Within(slot, 0, 15, nameof(slot)) });

    /// <summary>
    /// Clicks a step of a story script, optionally naming the quest it belongs to.
    /// </summary>
    public static AgentActRequest StoryStep(ActionContext context, int script, int step, int quest = 0)
    {
        // Script and step run 1 to 65 535 (0xFFFF), the range of an unsigned 16-bit number; zero
        // is refused.
        var fields = new Dictionary<string, object?>
        {
            ["script"] = Within(script, 1, 0xFFFF, nameof(script)),
            ["step"] = Within(step, 1, 0xFFFF, nameof(step))
        };
        // Quest 0 is the default and means no quest, and the key is then left out. Any other value
        // must be 1 to 65 535, so a negative quest throws.
        if (quest != 0)
            fields["quest"] = Within(quest, 1, 0xFFFF, nameof(quest));
        return new AgentActRequest("storyStep", Checked(context), fields);
    }

    /// <summary>Suppresses dialog presentation for a bounded time of up to 600 seconds.</summary>
    public static AgentActRequest SkipDialogs(ActionContext context, int seconds) => new(
        "skipDialogs",
        Checked(context),
        new Dictionary<string, object?> { ["seconds"] = Within(seconds, 0, 600, nameof(seconds)) });

    /// <summary>Closes the open dialog on the client.</summary>
    public static AgentActRequest CloseDialog(ActionContext context) =>
        new("closeDialog", Checked(context), new Dictionary<string, object?>());

    /// <summary>Closes an open shop.</summary>
    public static AgentActRequest ShopClose(ActionContext context) => new(
        "shopClose",
        Checked(context),
        new Dictionary<string, object?>());

    /// <summary>
    /// Runs an option of an entity's menu; the entity kind is 1 or 2.
    /// </summary>
    public static AgentActRequest NpcRun(ActionContext context, int runType, int runSubtype, int entityKind, int entityId) => new(
        "npcRun",
        Checked(context),
        new Dictionary<string, object?>
        {
            ["runType"] = Within(runType, 0, 0xFFFF, nameof(runType)),
            ["runSubtype"] = Within(runSubtype, 0, 0xFFFF, nameof(runSubtype)),
            ["entityKind"] = entityKind is 1 or 2 ?
                entityKind :
                throw new ArgumentOutOfRangeException(nameof(entityKind)),
            ["entityId"] = Within(entityId, 1, int.MaxValue, nameof(entityId))
        });

    /// <summary>Offers a character party membership.</summary>
    public static AgentActRequest GroupInvite(ActionContext context, int playerId) =>
        Group("groupInvite", context, playerId);
    /// <summary>
    /// Answers a character that offered party membership.
    /// </summary>
    public static AgentActRequest GroupRequest(ActionContext context, int playerId) =>
        Group("groupRequest", context, playerId);

    /// <summary>Opens the party menu.</summary>
    public static AgentActRequest GroupOpen(ActionContext context) => new(
        "groupOpen",
        Checked(context),
        new Dictionary<string, object?>());

    /// <summary>
    /// Carries no fields; only the action and the context go out.
    /// </summary>
    public static AgentActRequest GroupShare(ActionContext context) => new(
        "groupShare",
        Checked(context),
        new Dictionary<string, object?>());

    /// <summary>Drives the login funnel forward one step.</summary>
    public static AgentActRequest LoginStep(ActionContext context, string step, int channel = 0, string? character = null)
    {
        // The step is checked before anything else, so an unknown step throws whatever the channel
        // or name.
        if (step is not ("leave" or "server" or "channel" or "character" or "start"))
            throw new ArgumentOutOfRangeException(nameof(step));

        var fields = new Dictionary<string, object?> { ["step"] = step };

        // The channel is read only for the "channel" step, where it must be 1 to 7; other steps
        // ignore it, even when out of range.
        if (step is "channel")
            fields["channel"] = Within(channel, 1, 7, nameof(channel));

        // Only for the "character" step: 1 to 32 characters of ASCII letters, digits, '-', '.' and
        // '_'. A null, empty or non-ASCII name throws ArgumentException, not
        // ArgumentOutOfRangeException. Other steps ignore the name.
        if (step is "character")
            fields["character"] = character is { Length: >= 1 and <= 32 } &&
                                  character.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') ? character :
                                  throw new ArgumentException("A character name holds letters, digits and _ . - only.", nameof(character));

        return new AgentActRequest("loginStep", Checked(context), fields);
    }

    /// <summary>Leaves the party.</summary>
    public static AgentActRequest GroupLeave(ActionContext context) => new(
        "groupLeave",
        Checked(context),
        new Dictionary<string, object?>());

    /// <summary>Breaks the party apart.</summary>
    public static AgentActRequest GroupBreak(ActionContext context) => new(
        "groupBreak",
        Checked(context),
        new Dictionary<string, object?>());

    /// <summary>
    /// Shared by GroupInvite and GroupRequest; the action name is passed through unchecked and the
    /// player id must be 1 or above.
    /// </summary>
    private static AgentActRequest Group(string action, ActionContext context, int playerId) => new(
        action,
        Checked(context),
        new Dictionary<string, object?> { ["playerId"] = Within(playerId, 1, int.MaxValue, nameof(playerId)) });

    /// <summary>The command frame the runtime writes, with the schema version beside the type.</summary>
    public Dictionary<string, object?> ToFrame(string schemaVersion)
    {
        // The context goes out as its own nested object of character, map and scene epoch, which
        // the bridge echoes back for its stale-action check.
        var frame = new Dictionary<string, object?>
        {
            ["schemaVersion"] = schemaVersion,
            ["type"] = "act",
            ["action"] = Action,
            ["context"] = new Dictionary<string, object?>
            {
                ["characterId"] = Context.CharacterId,
                ["mapId"] = Context.MapId,
                ["sceneEpoch"] = Context.SceneEpoch
            }
        };

        // Fields are copied after the header, so a field sharing a header name (schemaVersion,
        // type, action or context) would replace that header entry. No factory in this type uses
        // those names.
        foreach (var (name, value) in Fields)
            frame[name] = value;

        return frame;
    }

    /// <summary>
    /// Every factory passes its context through here, so no request is built for a missing or
    /// non-positive character, map or scene. It returns the same instance so the check can sit
    /// inline as a constructor argument.
    /// </summary>
    private static ActionContext Checked(ActionContext context)
    {
        // The null check must come first; the property reads below would otherwise throw
        // NullReferenceException instead of an argument exception.
        ArgumentNullException.ThrowIfNull(context);

        // The return value is discarded; only the throw matters. The reported parameter name is
        // "CharacterId", since nameof of a member access yields the last name only.
        Within(context.CharacterId, 1, int.MaxValue, nameof(context.CharacterId));
        // Map ids run 1 to 100 000 inclusive; 0 is refused like any other out-of-range id.
        Within(context.MapId, 1, 100_000, nameof(context.MapId));
        // The upper bound is 2^53 − 1, the largest integer a double holds exactly, so the epoch
        // keeps its exact value through a JSON reader that turns numbers into doubles. Zero is
        // refused like a negative epoch, and this exception names the whole context rather than
        // the property.
        if (context.SceneEpoch is < 1 or > FrameParsing.MaxEpoch)
            throw new ArgumentOutOfRangeException(nameof(context));

        return context;
    }

    /// <summary>
    /// Bounds are inclusive at both ends. This overload serves values that can pass int.MaxValue,
    /// such as dialog sequences up to uint.MaxValue, gold and prices. Calls whose arguments are all
    /// int resolve to the int overload instead, so those fields keep their int type.
    /// </summary>
    private static long Within(long value, long min, long max, string name) => value >= min && value <= max
        ? value
        : throw new ArgumentOutOfRangeException(name, value, $"must be {min} to {max}");

    /// <summary>
    /// Same rule for int values. Within(2049, 0, 2048, "x") throws ArgumentOutOfRangeException with
    /// ParamName "x", ActualValue 2049 and a message beginning "must be 0 to 2048"; Within(2048, 0,
    /// 2048, "x") returns 2048.
    /// </summary>
    private static int Within(int value, int min, int max, string name) => value >= min && value <= max
        ? value
        : throw new ArgumentOutOfRangeException(name, value, $"must be {min} to {max}");
}
