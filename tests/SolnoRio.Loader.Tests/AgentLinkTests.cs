using SolnoRio.Loader.Core;
using SolnoRio.Loader.Platform;
using SolnoRio.Loader.Stubs;
using Xunit;

namespace SolnoRio.Loader.Tests;

public class AgentLinkTests
{
    static readonly string Worlds = Path.Combine(AppContext.BaseDirectory, "worlds");

    static ActionContext Context(AgentSnapshot state) => new(state.Identity.Value!.Id, state.Map.Value!.Id, state.Epochs.Scene);

    [Fact]
    public async Task ASessionReadsTheWorldsStateCharacterSceneAndStatus()
    {
        await using var worlds = new WorldPlatform();
        var platform = worlds.Platform;
        var session = await worlds.AttachAsync(World.Load(Path.Combine(Worlds, "first.json")));

        var state = await platform.GetAgentStateAsync(session, CancellationToken.None);
        Assert.Equal((1001, 1, new Position(80, 116)), (state.Identity.Value!.Id, state.Map.Value!.Id, state.Position.Value));
        var character = await platform.GetAgentCharacterAsync(session, CancellationToken.None);
        Assert.Equal([0, 1, 2, 8], character.Inventory.Value!.Select(bag => bag.Type));
        Assert.Equal((5001, "Pip", 5002), (character.Pet.Value!.Id, character.Pet.Value.Name, character.Pet.Value.Partner!.Id));
        Assert.Equal(1500, Assert.Single(character.Quests.Value!.Quests).Quest);
        var scene = await platform.GetAgentSceneAsync(session, CancellationToken.None);
        Assert.Equal(1002, Assert.Single(scene.Scene.Value!.Players).Id);
        var status = await platform.ReceiveAsync(session, "status", CancellationToken.None);
        Assert.True(status.Dialog!.InvitesTo(3));
        Assert.True(status.Dialog.Names("Basil"));
        Assert.Equal(250000, status.Gold!.Gold);
    }

    [Fact]
    public async Task AWalkMovesAnItemMoveChangesTheBagsAndARefusalComesBackWithItsReason()
    {
        await using var worlds = new WorldPlatform();
        var platform = worlds.Platform;
        var session = await worlds.AttachAsync(World.Load(Path.Combine(Worlds, "first.json")));
        var context = Context(await platform.GetAgentStateAsync(session, CancellationToken.None));

        Assert.Equal(new AgentActResult(true, null), await platform.ActAsync(session, AgentActRequest.Walk(context, 100, 90), CancellationToken.None));
        Assert.Equal(new Position(100, 90), (await platform.GetAgentStateAsync(session, CancellationToken.None)).Position.Value);

        Assert.True((await platform.ActAsync(session, AgentActRequest.ItemMove(context, 1, 0, 1012, 5, 7), CancellationToken.None)).Sent);
        var main = (await platform.GetAgentCharacterAsync(session, CancellationToken.None)).Inventory.Value!.Single(bag => bag.Type == 1);
        Assert.Equal([(0, 1012, 15), (3, 2024, 5), (7, 1012, 5)], main.Items.Select(item => (item.Slot, item.VNum, item.Quantity)));

        var refused = await platform.ActAsync(session, AgentActRequest.Use(context, 1, 9, 1012), CancellationToken.None);
        Assert.Equal(new AgentActResult(false, "no_item"), refused);
    }
}
