using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Core;

/// <summary>
/// The inventories screen: every open character's bags side by side, one bag at a time for all of
/// them, a search across them all, and the acts on an item, sent to its character's agent. The
/// tabs, the default bag and the search are <see cref="BagView"/>'s; the worn bag is added as a tab
/// of its own, where worn items come off.
/// </summary>
public sealed partial class InventoriesViewModel : ObservableObject
{
    /// <summary>The bag buttons, in order: <see cref="BagView.Bags"/>, then the worn bag.</summary>
    static readonly IReadOnlyList<(int Type, string Label)> Shown = [.. BagView.Bags, (InventoryBoard.WornBag, "Worn")];

    readonly ObservableCollection<GameClientProcess> _clients;
    readonly Func<GameClientProcess, AgentActRequest, Task<AgentActResult>> _sendAct;
    GameNames _names = GameNames.Empty;
    InventoryCell? _picked;
    /// <summary>The bags each client's card was last built from.</summary>
    readonly Dictionary<GameClientProcess, IReadOnlyList<BagContent>?> _built = [];
    /// <summary>The notice as it reads in the window's language, read again by <see cref="Rebuild"/>.</summary>
    Func<string> _said = () => "";

    [ObservableProperty] private int _selectedBag = BagView.DefaultBag;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _notice = "";
    [ObservableProperty] private bool _hasNoClients;
    [ObservableProperty] private IReadOnlyList<InventoryBagChoice> _bags = [];
    [ObservableProperty] private IReadOnlyList<InventoryBlock> _blocks = [];

    /// <summary>
    /// Follows the clients and their bag snapshots (<see cref="GameClientProcess.Snapshot"/>); an act
    /// goes out through <paramref name="sendAct"/>, which sends it to the client's agent.
    /// </summary>
    public InventoriesViewModel(ObservableCollection<GameClientProcess> clients, Func<GameClientProcess, AgentActRequest, Task<AgentActResult>> sendAct)
    {
        _clients = clients;
        _sendAct = sendAct;
        foreach (var client in clients)
            client.PropertyChanged += OnClientChanged;
        clients.CollectionChanged += OnClientsChanged;
        UiText.Changed += Rebuild;
        Rebuild();
    }

    /// <summary>The item names the search and the tooltips read; none until the dashboard sets the game client's.</summary>
    public GameNames Names
    {
        get => _names;
        set
        {
            _names = value;
            Rebuild();
        }
    }

    partial void OnSelectedBagChanged(int value) => Rebuild();

    partial void OnSearchTextChanged(string value) => Rebuild();

    void OnClientsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (GameClientProcess client in e.OldItems ?? Array.Empty<GameClientProcess>())
            client.PropertyChanged -= OnClientChanged;
        foreach (GameClientProcess client in e.NewItems ?? Array.Empty<GameClientProcess>())
            client.PropertyChanged += OnClientChanged;
        Rebuild();
    }

    /// <summary>Rebuilds on a new name, or on a read whose bags differ from the ones shown; a read of the same bags changes nothing.</summary>
    void OnClientChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(GameClientProcess.Display)
            || e.PropertyName is nameof(GameClientProcess.Snapshot) && sender is GameClientProcess client && !SameBags(client))
            Rebuild();
    }

    bool SameBags(GameClientProcess client)
        => _built.TryGetValue(client, out var shown) && client.Snapshot?.Inventory.Value is var bags
            && (ReferenceEquals(bags, shown) || bags is not null && shown is not null && bags.Count == shown.Count
                && bags.Zip(shown).All(pair => pair.First.Type == pair.Second.Type && pair.First.Slots == pair.Second.Slots
                    && pair.First.Items.SequenceEqual(pair.Second.Items)));

    /// <summary>The bag buttons, one card per client with the selected bag's slots, and the summary.</summary>
    void Rebuild()
    {
        Notice = _said();
        HasNoClients = _clients.Count == 0;
        Bags = [.. Shown.Select(bag => new InventoryBagChoice(bag.Type, UiText.T(bag.Label), bag.Type == SelectedBag))];
        bool searching = !string.IsNullOrWhiteSpace(SearchText);
        int matches = 0;
        var blocks = new List<InventoryBlock>();
        _built.Clear();
        foreach (var client in _clients)
        {
            _built[client] = client.Snapshot?.Inventory.Value;
            if (client.Snapshot?.Inventory.Value is not { } bags)
            {
                blocks.Add(new InventoryBlock(client.Display, UiText.T("Bags not read yet"), []));
                continue;
            }
            // The worn bag is not one of BagView's, so Resolve would never keep it.
            int type = SelectedBag == InventoryBoard.WornBag && bags.Any(bag => bag.Type == InventoryBoard.WornBag)
                ? InventoryBoard.WornBag
                : BagView.Resolve(bags, SelectedBag);
            if (bags.FirstOrDefault(bag => bag.Type == type) is not { } content)
            {
                blocks.Add(new InventoryBlock(client.Display, "", []));
                continue;
            }
            var found = BagView.Rows(bags, type, SearchText, Names).Select(row => row.Item.Slot).ToHashSet();
            matches += searching ? found.Count : 0;
            var cells = new List<InventoryCell>(content.Slots);
            for (int slot = 0; slot < content.Slots; slot++)
            {
                ItemEntry? item = content.Items.FirstOrDefault(entry => entry.Slot == slot);
                BagRow? row = item is null ? null : BagView.Row(item, Names);
                cells.Add(new InventoryCell(client, type, slot, item)
                {
                    Tooltip = row is null ? null : row.Detail.Length == 0 ? row.Text : row.Text + "\n" + row.Detail,
                    IsDimmed = searching && !found.Contains(slot),
                    IsPicked = _picked is { } picked && picked.Client == client && picked.Bag == type && picked.Slot == slot,
                });
            }
            // BagView's tab of the bag, "Main 12/48"; the worn bag has none there.
            BagTab tab = BagView.Tabs(bags, type).FirstOrDefault(tab => tab.IsSelected)
                ?? new BagTab(type, UiText.T("Worn"), content.Items.Count, content.Slots, true);
            blocks.Add(new InventoryBlock(client.Display, tab.Text, cells));
        }
        Blocks = blocks;
        Summary = searching
            ? UiText.F("Characters: {0}, matching items: {1}", _clients.Count, matches)
            : UiText.F("Characters: {0}", _clients.Count);
    }

    /// <summary>Sends one of the item menu's acts for the cell's item.</summary>
    public Task ActAsync(InventoryCell cell, InventoryAct act)
    {
        ItemEntry item = cell.Item;
        return SendAsync(cell.Client, act == InventoryAct.Off ? "Take off" : act.ToString(), context => act switch
        {
            InventoryAct.Use => AgentActRequest.Use(context, cell.Bag, item.Slot, item.VNum),
            InventoryAct.UseOnPet => AgentActRequest.UseOnPet(context, cell.Bag, item.Slot, item.VNum),
            InventoryAct.Wear => AgentActRequest.Wear(context, item.Slot, item.VNum),
            // In the worn bag the slot is the equip type the item is worn on.
            InventoryAct.Off => AgentActRequest.Remove(context, item.Slot, item.VNum),
            InventoryAct.Drop => AgentActRequest.ItemDrop(context, cell.Bag, item.Slot, item.VNum, Math.Min(item.Quantity, AgentActRequest.MaxExchangeAmount)),
            _ => throw new ArgumentOutOfRangeException(nameof(act)),
        });
    }

    /// <summary>Marks the cell for "Move": the next cell clicked is where its item goes.</summary>
    public void Pick(InventoryCell cell)
    {
        _picked = cell;
        Say(() => UiText.T("Click the slot to move it to."));
        Rebuild();
    }

    /// <summary>
    /// Completes a pending "Move" onto the cell: within its bag, or between the equipment bag and the
    /// specialist or costume bag (the bag buttons switch bags with the pick kept). False when nothing
    /// was picked; clicking the picked cell again only lets go of it.
    /// </summary>
    public async Task<bool> DropAsync(InventoryCell cell)
    {
        if (_picked is not { } picked)
            return false;
        _picked = null;
        Rebuild();
        if (picked.Client != cell.Client)
            Say(() => UiText.T("Items move within one character's bags."));
        else if (picked.Bag == cell.Bag && picked.Slot == cell.Slot)
            Say(() => "");
        else
        {
            ItemEntry item = picked.Item;
            await SendAsync(cell.Client, "Move", context => picked.Bag == cell.Bag
                ? AgentActRequest.ItemMove(context, picked.Bag, item.Slot, item.VNum, Math.Min(item.Quantity, AgentActRequest.MaxExchangeAmount), cell.Slot)
                : AgentActRequest.BagMove(context, picked.Bag, item.Slot, item.VNum, cell.Bag, cell.Slot));
        }
        return true;
    }

    /// <summary>
    /// Builds the request in the character's present context (its id and map, and the scene its bags
    /// were read in) and sends it; the outcome, a refusal's reason or the failure, shows in
    /// <see cref="Notice"/>.
    /// </summary>
    async Task SendAsync(GameClientProcess client, string what, Func<ActionContext, AgentActRequest> request)
    {
        try
        {
            var context = new ActionContext((int)(client.CharacterId ?? 0), client.MapId, client.Snapshot?.Epochs.Scene ?? 0);
            var result = await _sendAct(client, request(context));
            Say(() => result.Sent
                ? UiText.F("{0}: {1} sent.", client.Display, UiText.T(what))
                : UiText.F("{0}: {1} refused ({2}).", client.Display, UiText.T(what), result.Reason ?? ""));
        }
        catch (ArgumentException e)
        {
            // The request refused what was asked of it before it left.
            Say(() => UiText.F("{0}: {1} failed: {2}", client.Display, UiText.T(what), e.Message));
        }
        catch (Exception e)
        {
            Say(() => UiText.F("{0}: {1} failed: {2}", client.Display, UiText.T(what), e.Message));
            LoaderLog.Error("inventory.act", e, new { pid = client.ProcessId, act = what });
        }
    }

    /// <summary>Shows the notice, kept to be read again in the window's language when that changes.</summary>
    void Say(Func<string> notice) => Notice = (_said = notice)();
}
