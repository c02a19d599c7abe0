/*
 * Drives the inventories view model and its window against game worlds read from JSON files in the
 * test output's worlds folder. The nested Dashboard attaches each world through a WorldPlatform
 * and reads identity, map and character snapshot into a GameClientProcess. It hands the view model
 * a send delegate that acts and then reads the snapshot again, so each assertion after an act sees
 * the world's new bags. The facts cover browsing bags, search dimming, item acts and refusals, the
 * pick-then-drop move and its rules, and a headless Avalonia window driven by pointer clicks.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SolnoRio.Loader.Converters;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.GameData;
using SolnoRio.Loader.Stubs;
using Xunit;

namespace SolnoRio.Loader.Tests;

/// <summary>The inventories screen over two stand-in game clients, its view model built as the dashboard builds it.</summary>
public class InventoriesTests
{
    /// <summary>
    /// Resolves the name against the test assembly's output directory, so the worlds folder must be
    /// copied beside the built tests.
    /// </summary>
    static World Load(string name) => World.Load(Path.Combine(AppContext.BaseDirectory, "worlds", name));

    /// <summary>
    /// The dashboard's part: the clients, each with its identity, map and character snapshot read from its
    /// agent, and <c>SendInventoryActAsync</c>, the act to the client's agent, then its snapshot read again.
    /// </summary>
    sealed class Dashboard : IAsyncDisposable
    {
        /// <summary>
        /// Holds every session attached by OpenAsync; DisposeAsync below hands disposal to it,
        /// which each test reaches through await using.
        /// </summary>
        public readonly WorldPlatform Worlds = new();
        /// <summary>
        /// The view model is given this same collection, so adding, removing and clearing clients
        /// here is how the browse test makes cards appear and vanish.
        /// </summary>
        public readonly ObservableCollection<GameClientProcess> Clients = [];
        public InventoriesViewModel Inventories { get; }

        /// <summary>
        /// The view model gets the collection and the send delegate but not the platform, so every
        /// act it makes goes through SendInventoryActAsync.
        /// </summary>
        public Dashboard() => Inventories = new InventoriesViewModel(Clients, SendInventoryActAsync);

        /// <summary>
        /// Reads the client's state before adding it to Clients, so the view model first sees the
        /// client already carrying its character id, map and snapshot.
        /// </summary>
        public async Task<GameClientProcess> OpenAsync(World world)
        {
            var session = await Worlds.AttachAsync(world);
            // The process id comes from the session and the name from the world file; ReadAsync
            // fills the character id and map.
            var client = new GameClientProcess(session.ProcessId) { Agent = session, CharacterName = world.Character.Name };
            await ReadAsync(client);
            Clients.Add(client);
            return client;
        }

        async Task ReadAsync(GameClientProcess client)
        {
            // The null-forgiving operators expect an attached agent whose state has both an
            // identity and a map.
            var state = await Worlds.Platform.GetAgentStateAsync(client.Agent!, CancellationToken.None);
            (client.CharacterId, client.MapId) = (state.Identity.Value!.Id, state.Map.Value!.Id);
            // Assigning a new Snapshot is what the view model follows; the view test reassigns
            // snapshots the same way.
            client.Snapshot = await Worlds.Platform.GetAgentCharacterAsync(client.Agent!, CancellationToken.None);
        }

        /// <summary>
        /// Returns the agent's result as it came, refused or not, but only after the read, so a
        /// refusal still brings the card up to date; if ActAsync throws, the read is skipped and
        /// the exception goes to the view model, as in the detached-agent case.
        /// </summary>
        async Task<AgentActResult> SendInventoryActAsync(GameClientProcess client, AgentActRequest request)
        {
            var result = await Worlds.Platform.ActAsync(client.Agent!, request, CancellationToken.None);
            await ReadAsync(client);
            return result;
        }

        public ValueTask DisposeAsync() => Worlds.DisposeAsync();
    }

    /// <summary>
    /// Card index follows the Blocks order, which in these tests is the order the clients were
    /// opened; slot is the cell's index in that card's shown bag.
    /// </summary>
    static InventoryCell Cell(InventoriesViewModel inventories, int card, int slot) => inventories.Blocks[card].Cells[slot];

    /// <summary>
    /// Pairs the item number with the bottom text, which holds a stack's quantity: twenty of item
    /// 1012 read as (1012, "20").
    /// </summary>
    static (int? VNum, string Bottom) Shown(InventoryCell cell) => (cell.VNum, cell.BottomText);

    /// <summary>A client read from a world's frames without a pipe, for the rules and the view.</summary>
    static GameClientProcess Offline(World world) => new(world.Character.Id)
    {
        CharacterId = world.Character.Id,
        CharacterName = world.Character.Name,
        MapId = world.Character.Map,
        Snapshot = CharacterSnapshot.Parse(JsonDocument.Parse(world.CharacterSnapshot().ToJsonString()).RootElement),
    };

    [Fact]
    public async Task BrowseShowsACardPerCharacterWithTheSelectedBagAndTheBagButtonsSwitchEveryCard()
    {
        await using var dashboard = new Dashboard();
        var inventories = dashboard.Inventories;
        // Before any client is opened the view model reports no clients and holds no cards.
        Assert.True(inventories.HasNoClients);
        Assert.Empty(inventories.Blocks);

        var amber = await dashboard.OpenAsync(Load("first.json"));
        await dashboard.OpenAsync(Load("second.json"));
        Assert.False(inventories.HasNoClients);
        Assert.Equal("Characters: 2", inventories.Summary);
        // Seven bag buttons, the worn tab last; Main, type 1, is the one selected at start.
        Assert.Equal(["Equipment", "Main", "Etc", "Miniland", "Specialist", "Costume", "Worn"], inventories.Bags.Select(bag => bag.Label));
        Assert.Equal(1, Assert.Single(inventories.Bags, bag => bag.IsSelected).Type);
        // The detail counts filled slots over the bag's size: Amber's Main bag has 2 of 48 filled,
        // Basil's 1, and each card lays out all 48 cells.
        Assert.Equal([("Amber", "Main 2/48", 48), ("Basil", "Main 1/48", 48)],
            inventories.Blocks.Select(block => (block.Name, block.Detail, block.Cells.Count)));
        Assert.Equal((1012, "20"), Shown(Cell(inventories, 0, 0)));
        // An empty cell has no item number, shows its slot number, and has no top text and no
        // tooltip.
        Assert.Equal(((int?)null, "1", "", (string?)null), (Cell(inventories, 0, 1).VNum, Cell(inventories, 0, 1).SlotText, Cell(inventories, 0, 1).TopText, Cell(inventories, 0, 1).Tooltip));
        Assert.Equal("Item 1012 ×20", Cell(inventories, 0, 0).Tooltip);

        inventories.SelectedBag = 0;
        Assert.Equal(0, Assert.Single(inventories.Bags, bag => bag.IsSelected).Type);
        Assert.Equal(["Equipment 2/48", "Equipment 1/48"], inventories.Blocks.Select(block => block.Detail));
        // An equipment item shows its upgrade as top text and adds upgrade and rarity as the
        // tooltip's second line.
        Assert.Equal((1, "+5", "Item 1\n+5, rarity 3"), (Cell(inventories, 0, 0).VNum, Cell(inventories, 0, 0).TopText, Cell(inventories, 0, 0).Tooltip));
        Assert.Equal(1, Cell(inventories, 1, 0).VNum);
        // A character without the bag shows its Main one; the worn bag is a tab of its own.
        inventories.SelectedBag = 2;
        Assert.Equal(["Etc 1/48", "Main 1/48"], inventories.Blocks.Select(block => block.Detail));
        inventories.SelectedBag = InventoryBoard.WornBag;
        // The worn bag has 18 slots; Amber fills one of them.
        Assert.Equal(["Worn 1/18", "Main 1/48"], inventories.Blocks.Select(block => block.Detail));
        Assert.Equal(12, Cell(inventories, 0, 2).VNum);

        // Removing a client from the shared collection drops its card; clearing the collection
        // returns to the no-clients state.
        dashboard.Clients.Remove(amber);
        Assert.Equal("Basil", Assert.Single(inventories.Blocks).Name);
        dashboard.Clients.Clear();
        Assert.True(inventories.HasNoClients);
        Assert.Empty(inventories.Blocks);
    }

    [Fact]
    public async Task SearchByPartOfANameOrANumberDimsEveryOtherCellAcrossCharacters()
    {
        await using var dashboard = new Dashboard();
        var inventories = dashboard.Inventories;
        await dashboard.OpenAsync(Load("first.json"));
        await dashboard.OpenAsync(Load("second.json"));
        // A unique folder under the temp path keeps runs apart; GameDataMaker writes game data
        // there and GameNames reads it back, giving the view model names to search.
        var folder = Path.Combine(Path.GetTempPath(), "solnorio-game-" + Guid.NewGuid().ToString("N"));
        GameDataMaker.Make(folder);
        inventories.Names = GameNames.Load(folder);

        inventories.SelectedBag = 0;
        // Matching ignores case, and with names loaded the tooltip shows the item's name where it
        // showed "Item 1" before.
        inventories.SearchText = "WOODEN";
        Assert.Equal("Wooden Sword\n+5, rarity 3", Cell(inventories, 0, 0).Tooltip);
        // Cells that do not match, empty ones included, are dimmed rather than hidden on every
        // card; Basil's slot 0 matches too, so the summary counts two matching items.
        Assert.Equal([false, true, true], inventories.Blocks[0].Cells.Take(3).Select(cell => cell.IsDimmed));
        Assert.False(Cell(inventories, 1, 0).IsDimmed);
        Assert.Equal("Characters: 2, matching items: 2", inventories.Summary);

        inventories.SelectedBag = 1;
        // Searching a number matches on part of the item number: "101" keeps slot 0 (item 1012)
        // lit while slot 3 (item 2024) is dimmed.
        inventories.SearchText = "101";
        Assert.Equal([0], inventories.Blocks[0].Cells.Where(cell => !cell.IsDimmed).Select(cell => cell.Slot));
        Assert.True(Cell(inventories, 0, 3).IsDimmed);
        Assert.False(Cell(inventories, 1, 0).IsDimmed);

        // A search of only whitespace counts as no search, so no cell is dimmed.
        inventories.SearchText = " ";
        Assert.DoesNotContain(inventories.Blocks.SelectMany(block => block.Cells), cell => cell.IsDimmed);
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task AnItemsActsAreSentTheWorldAppliesThemAndTheCardShowsTheNewBagsARefusalShowsItsReason()
    {
        await using var dashboard = new Dashboard();
        var inventories = dashboard.Inventories;
        var world = Load("first.json");
        await dashboard.OpenAsync(world);

        // The order of this list is checked, not just its contents.
        Assert.Equal([InventoryAct.Use, InventoryAct.UseOnPet, InventoryAct.Drop], InventoryBoard.Acts(Cell(inventories, 0, 0)));
        // The act runs through the dashboard's delegate, so when it returns the cell already shows
        // the state read back: one use takes the stack from 20 to 19.
        await inventories.ActAsync(Cell(inventories, 0, 0), InventoryAct.Use);
        Assert.Equal("Amber: Use sent.", inventories.Notice);
        Assert.Equal((1012, "19"), Shown(Cell(inventories, 0, 0)));
        // Dropping slot 3 empties the cell and puts the stack on the world's scene as one drop of
        // item 2024 with quantity 5.
        await inventories.ActAsync(Cell(inventories, 0, 3), InventoryAct.Drop);
        Assert.Null(Cell(inventories, 0, 3).VNum);
        Assert.Equal((2024, 5), (world.Scene.Drops.Single().Vnum, world.Scene.Drops.Single().Quantity));

        inventories.SelectedBag = 0;
        // Equipment offers Wear where a Main item offers Use; wearing slot 1 moves item 8 into
        // worn cell 1, and taking off worn cell 2 (item 12) lands it in the equipment slot the
        // wear emptied.
        Assert.Equal([InventoryAct.Wear, InventoryAct.Drop], InventoryBoard.Acts(Cell(inventories, 0, 1)));
        await inventories.ActAsync(Cell(inventories, 0, 1), InventoryAct.Wear);
        Assert.Null(Cell(inventories, 0, 1).VNum);
        inventories.SelectedBag = InventoryBoard.WornBag;
        Assert.Equal([InventoryAct.Off], InventoryBoard.Acts(Cell(inventories, 0, 2)));
        Assert.Equal(8, Cell(inventories, 0, 1).VNum);
        await inventories.ActAsync(Cell(inventories, 0, 2), InventoryAct.Off);
        // The notice uses the act's label, "Take off" for Off.
        Assert.Equal("Amber: Take off sent.", inventories.Notice);
        Assert.Null(Cell(inventories, 0, 2).VNum);
        inventories.SelectedBag = 0;
        Assert.Equal(12, Cell(inventories, 0, 1).VNum);

        // The game used the item up meanwhile: the agent refuses, and the card catches up.
        var sword = Cell(inventories, 0, 0);
        // The cell was taken before the world changed, so the Drop is sent for a slot the world no
        // longer fills; the agent's no_item reason shows in the notice and the read that follows
        // clears the cell.
        world.Bag(0)!.Items.RemoveAll(item => item.Slot == 0);
        await inventories.ActAsync(sword, InventoryAct.Drop);
        Assert.Equal("Amber: Drop refused (no_item).", inventories.Notice);
        Assert.Null(Cell(inventories, 0, 0).VNum);

        // An empty cell has no acts and nothing to move.
        Assert.Empty(InventoryBoard.Acts(Cell(inventories, 0, 0)));
        Assert.False(InventoryBoard.CanMove(Cell(inventories, 0, 0)));
    }

    [Fact]
    public async Task MovePicksACellAndTheNextSlotClickedMovesTheItemThere()
    {
        await using var dashboard = new Dashboard();
        var inventories = dashboard.Inventories;
        await dashboard.OpenAsync(Load("first.json"));

        Assert.True(InventoryBoard.CanMove(Cell(inventories, 0, 0)));
        // Pick marks one cell; the next DropAsync on a cell of the same character sends the move
        // and returns true.
        inventories.Pick(Cell(inventories, 0, 0));
        Assert.True(Cell(inventories, 0, 0).IsPicked);
        Assert.True(await inventories.DropAsync(Cell(inventories, 0, 7)));
        Assert.Equal("Amber: Move sent.", inventories.Notice);
        // The whole stack moves, 20 of item 1012 from slot 0 to slot 7, and no cell stays picked.
        Assert.Equal(((int?)null, (1012, "20")), (Cell(inventories, 0, 0).VNum, Shown(Cell(inventories, 0, 7))));
        Assert.DoesNotContain(inventories.Blocks[0].Cells, cell => cell.IsPicked);
        // Nothing picked: the click is no drop.
        Assert.False(await inventories.DropAsync(Cell(inventories, 0, 3)));
    }

    [Fact]
    public async Task MoveRulesStayWithinOneCharacterCrossOnlyTheBagsABagMoveJoinsAndCapTheAmount()
    {
        await using var dashboard = new Dashboard();
        var inventories = dashboard.Inventories;
        var world = Load("first.json");
        // Adds an empty four-slot bag of type 7, the bag this test selects as the costume bag, so
        // an equipment item has a bag it may enter.
        world.Bags.Add(new WorldBag { Type = 7, Slots = 4 });
        // A quantity of 1200 in Amber's Main slot 0 makes the amount cap below visible.
        world.Bag(1)!.Items[0].Quantity = 1200;
        var amber = await dashboard.OpenAsync(world);
        await dashboard.OpenAsync(Load("second.json"));
        // World.Revision is read before the moves; comparing against it tells how many moves
        // changed the world.
        long revision = world.Revision;

        // The picked cell again lets go; a cell of another character moves nothing.
        inventories.Pick(Cell(inventories, 0, 0));
        // Dropping onto the picked cell itself counts as handled but only lets go of the pick.
        Assert.True(await inventories.DropAsync(Cell(inventories, 0, 0)));
        Assert.False(Cell(inventories, 0, 0).IsPicked);
        inventories.Pick(Cell(inventories, 0, 0));
        // A drop on Basil's card is handled, yet no move reaches the world: the revision stays the
        // same and only the notice speaks.
        Assert.True(await inventories.DropAsync(Cell(inventories, 1, 5)));
        Assert.Equal("Items move within one character's bags.", inventories.Notice);
        Assert.Equal(revision, world.Revision);

        // The pick stays while the bag buttons switch: equipment goes to the costume bag, a main item does not go to equipment.
        inventories.SelectedBag = 0;
        inventories.Pick(Cell(inventories, 0, 0));
        inventories.SelectedBag = 7;
        // The pick outlives the bag switch, and the move lands item 1 in the costume bag's slot 2.
        Assert.True(await inventories.DropAsync(Cell(inventories, 0, 2)));
        Assert.Equal(1, Cell(inventories, 0, 2).VNum);
        inventories.SelectedBag = 1;
        inventories.Pick(Cell(inventories, 0, 3));
        inventories.SelectedBag = 0;
        // The Main-to-equipment move is sent and fails with a reason the notice carries; the
        // revision rose by one in all, from the costume move alone.
        Assert.True(await inventories.DropAsync(Cell(inventories, 0, 5)));
        Assert.StartsWith("Amber: Move failed: moves between the equipment bag", inventories.Notice);
        Assert.Equal(revision + 1, world.Revision);

        // A stack moves at most the fullest tradable stack.
        inventories.SelectedBag = 1;
        inventories.Pick(Cell(inventories, 0, 0));
        // Moving the 1200 stack to empty slot 9 moves 999 and leaves 201, since 1200 − 999 = 201.
        await inventories.DropAsync(Cell(inventories, 0, 9));
        Assert.Equal([(1012, "201"), (1012, "999")], new[] { 0, 9 }.Select(slot => Shown(Cell(inventories, 0, slot))).Select(shown => (shown.VNum!.Value, shown.Bottom)));

        // A link that fails shows in the notice and the log.
        dashboard.Worlds.Platform.Detach(amber.Agent!);
        await inventories.ActAsync(Cell(inventories, 0, 0), InventoryAct.Use);
        Assert.StartsWith("Amber: Use failed: The session of process", inventories.Notice);
        Assert.Contains(TestSetup.LogLines("inventory.act"), line => line.GetProperty("fields").GetProperty("pid").GetInt32() == amber.ProcessId);
    }

    [AvaloniaFact]
    public void TheViewSwitchesBagsOnAButtonOpensNoMenuOnAnEmptyCellAndMovesThroughItsMenu()
    {
        // A unique temp folder for the game data, as in the search test, deleted at the end.
        var folder = Path.Combine(Path.GetTempPath(), "solnorio-game-" + Guid.NewGuid().ToString("N"));
        GameDataMaker.Make(folder);
        // ItemIconConverter.Names is static, so the test sets it for the icons and restores
        // GameNames.Empty at the end.
        ItemIconConverter.Names = GameNames.Load(folder);
        // The send delegate only records each request and answers success, so the move made
        // through the menu can be read back from this list.
        List<AgentActRequest> sent = [];
        // These clients are read from the world files with no agent; the view model gets a new
        // collection built from them, which the test never changes.
        GameClientProcess[] clients = [Offline(Load("first.json")), Offline(Load("second.json"))];
        var inventories = new InventoriesViewModel([.. clients],
            (_, request) => { sent.Add(request); return Task.FromResult(new AgentActResult(true, null)); });
        // The main window's inventories tab, as the dashboard sets it.
        var window = new MainWindow { Height = 900, Inventories = inventories };
        // Selecting the page's parent in the tab control brings the inventories page into view, so
        // its controls are in the visual tree.
        window.Tabs.SelectedItem = window.InventoriesPage.Parent;
        window.Show();
        // Running the dispatcher's jobs lets layout and bindings settle before the visual tree is
        // searched.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("Search all characters by name or number", window.GetVisualDescendants().OfType<TextBox>().Single().Watermark);
        // The empty-state text exists in the tree but is hidden, since two clients are open.
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), block => block.Text == "No game client is open." && !block.IsVisible);
        var equipment = window.GetVisualDescendants().OfType<Button>().Single(button => button.Content as string == "Equipment");
        // Raising Click directly checks the button's binding to SelectedBag without pointer input.
        equipment.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(0, inventories.SelectedBag);
        Assert.True(window.GetVisualDescendants().OfType<Button>().Single(button => button.Content as string == "Equipment").Classes.Contains("on"));

        // Reads Blocks at each call and finds the one Border whose DataContext is that cell
        // object.
        Border CellOf(int card, int slot) => window.GetVisualDescendants().OfType<Border>()
            .Single(border => border.DataContext is InventoryCell cell && cell == inventories.Blocks[card].Cells[slot]);
        // The item shows its icon; an empty slot has none.
        Assert.NotNull(CellOf(0, 0).GetVisualDescendants().OfType<Image>().Single().Source);
        Assert.Null(CellOf(0, 5).GetVisualDescendants().OfType<Image>().Single().Source);
        void Click(Visual visual)
        {
            // Presses and releases at the visual's centre in window coordinates, so hit testing
            // chooses the target as a real click would.
            var point = visual.TranslatePoint(new Point(visual.Bounds.Width / 2, visual.Bounds.Height / 2), window)!.Value;
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }
        IEnumerable<MenuItem> Menu() => window.GetVisualDescendants().OfType<MenuItem>();

        // Menu() looks for MenuItem visuals anywhere in the window; none appear after clicking
        // empty slot 5.
        Click(CellOf(0, 5));
        Assert.Empty(Menu());
        Click(CellOf(0, 1));
        // An equipment cell's menu lists its acts, then Move.
        Assert.Equal(["Wear", "Drop", "Move"], Menu().Select(item => item.Header as string));
        // The dashboard's reads of the same bags leave the menu open.
        for (int read = 0; read < 3; read++)
        {
            // Each pass hands the view model a newly parsed snapshot of the same bags; after three
            // passes the menu still has its three items.
            clients[0].Snapshot = Offline(Load("first.json")).Snapshot;
            Dispatcher.UIThread.RunJobs();
        }
        Assert.Equal(3, Menu().Count());
        // Choosing Move picks cell 1, and the next click on slot 6 is taken as the drop.
        Menu().Single(item => item.Header as string == "Move").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.True(inventories.Blocks[0].Cells[1].IsPicked);
        Click(CellOf(0, 6));
        var move = Assert.Single(sent);
        // Exactly one request went out: an itemMove from slot 1 to slot 6.
        Assert.Equal(("itemMove", 1, 6), (move.Action, (int)move.Fields["slot"]!, (int)move.Fields["toSlot"]!));
        // Closes the window and puts the static names and the temp folder back as they were.
        window.Close();
        ItemIconConverter.Names = GameNames.Empty;
        Directory.Delete(folder, true);
    }
}
