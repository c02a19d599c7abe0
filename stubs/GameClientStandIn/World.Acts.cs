// Stand-in for the game client with its agent loaded: the acts of the world that only record what
// was asked (targets, mate orders, skills, transforms, stone asks) or move a mate, and the exchange
// window between two characters' worlds, applied as the acts name it.
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SolnoRio.Loader.Stubs;

public sealed partial class World
{
    /// <summary>The worlds of the other characters in sight by their character id, for the acts between two characters.</summary>
    [JsonIgnore]
    public Dictionary<int, World> Near { get; } = [];

    /// <summary>The exchange window, as this character sees it.</summary>
    [JsonIgnore]
    public WorldExchange? Exchange { get; set; }

    // The world whose character asked this one for an exchange.
    World? _asker;

    string? Record(string what)
    {
        Said.Add(what);
        return null;
    }

    // Moves the mate of this id where it stands in the scene.
    string? MateWalk(int? mate, int x, int y)
    {
        var npc = Scene.Npcs.Find(npc => npc.Id == mate);
        if (npc is null)
            return "unknown_target";
        (npc.X, npc.Y) = (x, y);
        return null;
    }

    // The other character is asked, with a dialog naming this one.
    string? ExchangeRequest(int playerId)
    {
        if (!Near.TryGetValue(playerId, out var other))
            return "unknown_target";
        lock (other._gate)
        {
            other._sequence = Math.Max(other._sequence, other.Dialog?.Sequence ?? 0) + 1;
            other.Dialog = new WorldDialog
            {
                Sequence = other._sequence, Topic = "req_exc", Argument = "2", Message = $"{Character.Name} asks you to trade.",
            };
            other._asker = this;
        }
        return null;
    }

    // Accepting the request opens the window on both sides.
    void OpenExchange()
    {
        if (_asker is not { } asker)
            return;
        _asker = null;
        Exchange = new WorldExchange { Seq = (Exchange?.Seq ?? 0) + 1, PartnerId = asker.Character.Id };
        lock (asker._gate)
            asker.Exchange = new WorldExchange { Seq = (asker.Exchange?.Seq ?? 0) + 1, PartnerId = Character.Id };
    }

    // The open window with this partner and the partner's world, or the reason there is none.
    string? Window(int playerId, out World other)
    {
        other = null!;
        return Exchange is not { Open: true } window || window.PartnerId != playerId || !Near.TryGetValue(playerId, out other!)
            ? "wrong_state" : null;
    }

    // What is offered shows on the partner's side; it undoes any confirmation.
    string? ExchangeOffer(int playerId, long gold, WorldItem? item, int bag)
    {
        if (Window(playerId, out var other) is { } refused)
            return refused;
        if (gold > Character.Gold || (item is not null && (Item(bag, item.Slot) is not { } held || held.Vnum != item.Vnum || held.Quantity < item.Quantity)))
            return "bad_amount";
        (Exchange!.Gold, Exchange.Item, Exchange.Bag, Exchange.Confirmed) = (gold, item, bag, false);
        lock (other._gate)
        {
            (other.Exchange!.PartnerGold, other.Exchange.PartnerItem, other.Exchange.Confirmed) = (gold, item, false);
        }
        return null;
    }

    // Once both sides confirmed what they saw, the gold and items change hands and both windows close.
    string? ExchangeConfirm(int playerId, long partnerGold)
    {
        if (Window(playerId, out var other) is { } refused)
            return refused;
        if (partnerGold != Exchange!.PartnerGold)
            return "wrong_state";
        Exchange.Confirmed = true;
        lock (other._gate)
        {
            if (other.Exchange is not { Confirmed: true } theirs)
                return null;
            Hand(this, other, Exchange);
            Hand(other, this, theirs);
            (Exchange.Open, Exchange.Closed, theirs.Open, theirs.Closed) = (false, 1, false, 1);
            other.Revision++;
        }
        return null;
    }

    static void Hand(World from, World to, WorldExchange offer)
    {
        from.Character.Gold -= offer.Gold;
        to.Character.Gold += offer.Gold;
        if (offer.Item is not { } item || from.Item(offer.Bag, item.Slot) is not { } held)
            return;
        if ((held.Quantity -= item.Quantity) == 0)
            from.Bag(offer.Bag)!.Items.Remove(held);
        var bag = to.Bag(offer.Bag) ?? to.Add(new WorldBag { Type = offer.Bag });
        bag.Items.Add(new WorldItem { Slot = Free(bag) ?? 0, Vnum = item.Vnum, Quantity = item.Quantity, EquipType = held.EquipType });
    }

    // Either side closes both windows, with nothing handed over.
    string? ExchangeCancel(int playerId)
    {
        if (Window(playerId, out var other) is { } refused)
            return refused;
        (Exchange!.Open, Exchange.Closed) = (false, 0);
        lock (other._gate)
        {
            if (other.Exchange is { Open: true } theirs)
                (theirs.Open, theirs.Closed) = (false, 0);
        }
        return null;
    }
}

/// <summary>One side's exchange window: what this side offers and has confirmed, and what the partner offers.</summary>
public sealed class WorldExchange
{
    public bool Open { get; set; } = true;
    public long Seq { get; set; }
    public int PartnerId { get; set; }
    public long Gold { get; set; }
    public WorldItem? Item { get; set; }
    public int Bag { get; set; }
    public bool Confirmed { get; set; }
    public long PartnerGold { get; set; }
    public WorldItem? PartnerItem { get; set; }
    /// <summary>Null while open; 1 once carried out, 0 once cancelled.</summary>
    public int? Closed { get; set; }

    public JsonObject ToFrame() => new()
    {
        ["open"] = Open, ["seq"] = Seq, ["partnerId"] = PartnerId, ["partnerGold"] = PartnerGold, ["partnerBank"] = 0, ["closed"] = Closed,
        ["partnerItems"] = PartnerItem is null ? null
            : new JsonArray(new JsonObject { ["bag"] = 0, ["slot"] = PartnerItem.Slot, ["vnum"] = PartnerItem.Vnum, ["amount"] = PartnerItem.Quantity }),
    };
}
