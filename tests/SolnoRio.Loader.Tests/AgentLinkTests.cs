using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Platform;
using SolnoRio.Loader.Stubs;
using Xunit;

namespace SolnoRio.Loader.Tests;

public class AgentLinkTests
{
    /// <summary>
    /// Sample world files sit in a "worlds" folder next to the test binaries.
    /// </summary>
    static readonly string Worlds = Path.Combine(AppContext.BaseDirectory, "worlds");

    /// <summary>Starts a stand-in game client on a sample world and waits until it serves its pipe.</summary>
    internal static async Task<Process> StandIn(string world, string gameFolder)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, AgentPlatform.GameClientName))
        {
            ArgumentList = { Path.Combine(Worlds, world), gameFolder },
            RedirectStandardOutput = true,
        };
        var process = Process.Start(start)!;
        // The first line on standard output is taken as the ready signal. WaitAsync throws
        // TimeoutException if no line arrives within 30 seconds, and the process is still returned
        // on success.
        await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30));
        return process;
    }

    /// <summary>
    /// Builds an act context from a state snapshot, assuming identity and map are present.
    /// </summary>
    static ActionContext Context(AgentSnapshot state) => new(state.Identity.Value!.Id, state.Map.Value!.Id, state.Epochs.Scene);

    [Fact]
    public async Task ThePlatformFindsAndAttachesTwoStandInsAndOneThatExitsEndsItsSession()
    {
        // A unique temporary folder, so parallel or repeated runs do not share game data.
        var gameFolder = Path.Combine(Path.GetTempPath(), "solnorio-clients-" + Guid.NewGuid().ToString("N"));
        GameDataMaker.Make(gameFolder);
        using var platform = new AgentPlatform();
        Process? first = null, second = null;
        try
        {
            first = await StandIn("first.json", gameFolder);
            second = await StandIn("second.json", gameFolder);

            Assert.Equal(AgentPlatform.GameClientName, platform.ProcessName);
            Assert.Contains(first.Id, platform.FindClients());
            Assert.Contains(second.Id, platform.FindClients());
            var one = await platform.AttachAsync(first.Id, CancellationToken.None);
            var two = await platform.AttachAsync(second.Id, CancellationToken.None);
            Assert.Equal(1001, (await platform.GetAgentStateAsync(one, CancellationToken.None)).Identity.Value!.Id);
            Assert.Equal(1002, (await platform.GetAgentStateAsync(two, CancellationToken.None)).Identity.Value!.Id);
            Assert.True(platform.AgentImageMapped(first.Id));

            // Killing the first client makes the next read fail with IOException and close the
            // session. Later calls on that session then throw InvalidOperationException, and the
            // client is no longer mapped or listed.
            first.Kill();
            await first.WaitForExitAsync();
            await Assert.ThrowsAsync<IOException>(() => platform.GetAgentStateAsync(one, CancellationToken.None));
            Assert.False(platform.IsOpen(one));
            await Assert.ThrowsAsync<InvalidOperationException>(() => platform.GetAgentStateAsync(one, CancellationToken.None));
            Assert.False(platform.AgentImageMapped(first.Id));
            Assert.DoesNotContain(first.Id, platform.FindClients());
            // The other client plays on.
            Assert.True(platform.AgentImageMapped(second.Id));
            Assert.Equal(1002, (await platform.GetAgentStateAsync(two, CancellationToken.None)).Identity.Value!.Id);
        }
        finally
        {
            foreach (var process in new[] { first, second })
            {
                if (process is null)
                    continue;
                process.Kill();
                await process.WaitForExitAsync();
                // A killed stand-in leaves its pipe's socket behind.
                File.Delete(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + AgentClient.PipeName(AgentPlatform.GameClientName, process.Id)));
                process.Dispose();
            }
            // Recursive delete of the generated game data.
            Directory.Delete(gameFolder, true);
        }
    }

    [Fact]
    public async Task ASessionReadsTheWorldsStateCharacterSceneAndStatus()
    {
        // Disposed asynchronously at the end of the test along with every session it attached.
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

        // The map grids the group walk reads through the agent: a map the world draws, and one it does not.
        World world = World.Load(Path.Combine(Worlds, "first.json"));
        // In each row, '1' marks a passable cell. So (1,0) is the second character of "110", which
        // is passable; (2,0) is '0', which is blocked; and (2,1) is the last character of "011",
        // which is passable.
        world.Maps[1].Grid = new WorldGrid { Width = 3, Height = 2, Rows = ["110", "011"] };
        var grids = GridCache.For(platform, await worlds.AttachAsync(world));
        var grid = await grids.GetAsync(1, 0, CancellationToken.None);
        Assert.Equal((3, 2, true, false, true), (grid!.Width, grid.Height, grid.Passable(1, 0), grid.Passable(2, 0), grid.Passable(2, 1)));
        // Map 2 has no grid in this world, so the cache returns null rather than throwing.
        Assert.Null(await grids.GetAsync(2, 0, CancellationToken.None));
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

        // Moving 5 of vnum 1012 from slot 0 to slot 7 leaves 15 at slot 0 and puts a new stack of
        // 5 at slot 7. The untouched slot 3 stays in the listing.
        Assert.True((await platform.ActAsync(session, AgentActRequest.ItemMove(context, 1, 0, 1012, 5, 7), CancellationToken.None)).Sent);
        var main = (await platform.GetAgentCharacterAsync(session, CancellationToken.None)).Inventory.Value!.Single(bag => bag.Type == 1);
        Assert.Equal([(0, 1012, 15), (3, 2024, 5), (7, 1012, 5)], main.Items.Select(item => (item.Slot, item.VNum, item.Quantity)));

        // Slot 9 of bag 1 is empty, so the agent refuses the use. The refusal comes back as an
        // unsent result carrying reason "no_item" rather than as an exception.
        var refused = await platform.ActAsync(session, AgentActRequest.Use(context, 1, 9, 1012), CancellationToken.None);
        Assert.Equal(new AgentActResult(false, "no_item"), refused);
    }

    /// <summary>A platform of its own attached to a pipe the test serves, answering each message with <paramref name="answer"/> (null closes the pipe).</summary>
    static async Task<(AgentPlatform Platform, AgentSession Session, NamedPipeServerStream Pipe)> Served(Func<string, string?> answer)
    {
        // A random process name keeps pipe names apart between tests. The 300 ms timeout keeps the
        // no-answer case short.
        var platform = new AgentPlatform("r" + Guid.NewGuid().ToString("N")[..10]) { Timeout = TimeSpan.FromMilliseconds(300) };
        // Named for process id 7, so the platform's attach to id 7 finds this server. Only one
        // instance is allowed, and it is asynchronous for WaitForConnectionAsync.
        var pipe = new NamedPipeServerStream(AgentClient.PipeName(platform.ProcessName, 7), PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The wait starts before AttachAsync, so the server is already listening when the platform
        // connects.
        var served = pipe.WaitForConnectionAsync();
        var session = await platform.AttachAsync(7, CancellationToken.None);
        await served;
        // Connected, the pipe needs its name no more: its socket would outlive it.
        File.Delete(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + AgentClient.PipeName(platform.ProcessName, 7)));
        // Runs for the life of the pipe and answers each line in order. An empty reply writes
        // nothing, which leaves the caller waiting for the timeout case. A null reply closes the
        // pipe.
        _ = Task.Run(async () =>
        {
            using var reader = new StreamReader(pipe, leaveOpen: true);
            while (await reader.ReadLineAsync() is { } line)
            {
                if (answer(line) is not { } reply)
                {
                    pipe.Dispose();
                    return;
                }
                if (reply.Length > 0)
                    await pipe.WriteAsync(Encoding.UTF8.GetBytes(reply + "\n"));
            }
        });
        return (platform, session, pipe);
    }

    [Fact]
    public async Task AFrameOfAnotherTypeOrSchemaAClosedPipeATimeoutAndAnUnknownTopicFailAsTheCallersExpect()
    {
        var world = World.Load(Path.Combine(Worlds, "first.json"));
        // Each value is serialized once and used as a canned reply.
        string state = world.AgentState().ToJsonString(), scene = world.SceneFrame().ToJsonString();

        // Another type: the call fails, the pipe stays in step.
        int answered = 0;
        // The first request gets a scene frame and later requests get the state frame. The
        // mismatch fails only that call, and the next read succeeds on the same session.
        var (platform, session, pipe) = await Served(_ => answered++ == 0 ? scene : state);
        await Assert.ThrowsAsync<InvalidDataException>(() => platform.GetAgentStateAsync(session, CancellationToken.None));
        Assert.Equal(1001, (await platform.GetAgentStateAsync(session, CancellationToken.None)).Identity.Value!.Id);
        pipe.Dispose();
        // Another schema, or a line that is not JSON: the session ends.
        (platform, session, pipe) = await Served(_ => state.Replace("\"schemaVersion\":\"1\"", "\"schemaVersion\":\"2\""));
        await Assert.ThrowsAsync<InvalidDataException>(() => platform.GetAgentStateAsync(session, CancellationToken.None));
        Assert.False(platform.IsOpen(session));
        await Assert.ThrowsAsync<InvalidOperationException>(() => platform.GetAgentStateAsync(session, CancellationToken.None));
        pipe.Dispose();
        (platform, session, pipe) = await Served(_ => "{\"type\":");
        await Assert.ThrowsAsync<InvalidDataException>(() => platform.ReceiveAsync(session, "status", CancellationToken.None));
        pipe.Dispose();
        // A closed pipe.
        (platform, session, pipe) = await Served(_ => null);
        // The server disposes the pipe on the first line, so the read fails with IOException and
        // the session closes.
        await Assert.ThrowsAsync<IOException>(() => platform.GetAgentSceneAsync(session, CancellationToken.None));
        Assert.False(platform.IsOpen(session));
        // No answer in time: the pipe is out of step, so the session ends too.
        (platform, session, pipe) = await Served(_ => "");
        // No reply arrives within the 300 ms timeout. The request stays unanswered, so the session
        // is closed rather than reused.
        await Assert.ThrowsAsync<TimeoutException>(() => platform.GetAgentCharacterAsync(session, CancellationToken.None));
        Assert.False(platform.IsOpen(session));
        pipe.Dispose();

        // An error frame: a topic the agent does not watch is not supported here; any other refusal fails the call.
        await using var worlds = new WorldPlatform();
        // The world's agent answers the unwatched "raid" topic with an error, which ReceiveAsync
        // turns into NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(async () => await worlds.Platform.ReceiveAsync(await worlds.AttachAsync(world), "raid", CancellationToken.None));
        (platform, session, pipe) = await Served(_ => """{"schemaVersion":"1","type":"error","reason":"busy"}""");
        // Any other error reason, here "busy", fails the call but keeps the session open, since
        // the reply still matched the request.
        await Assert.ThrowsAsync<InvalidOperationException>(() => platform.ReceiveAsync(session, "status", CancellationToken.None));
        Assert.True(platform.IsOpen(session));
        pipe.Dispose();
    }

    [Fact]
    public void StateSceneAndStatusFramesReadEveryPartAndOutsideTheContractAreInvalidData()
    {
        var world = World.Load(Path.Combine(Worlds, "first.json"));
        static JsonElement Element(JsonNode frame) => JsonDocument.Parse(frame.ToJsonString()).RootElement;
        var status = world.Status();
        // The sample status is extended with every optional section so that each one's parser
        // runs.
        status["raid"] = JsonNode.Parse("""{"leaderId":1001,"members":[1001,1002]}""");
        status["room"] = JsonNode.Parse("""{"map":9,"roomX":1,"scored":true,"rewards":2,"portals":[{"index":0,"x":3,"y":4,"type":5,"disabled":false}],"npcTalk":true,"mission":{"killAll":true,"goToExit":false,"kill":{"vnum":24,"done":1,"total":3},"protectNpc":false},"minimap":[{"x":1,"y":2,"state":1}]}""");
        status["exchange"] = JsonNode.Parse("""{"open":true,"seq":4,"partnerId":1002,"partnerGold":50,"partnerBank":0,"partnerItems":[{"bag":1,"slot":0,"vnum":1012,"amount":2}]}""");
        status["signals"] = JsonNode.Parse("""[{"seq":1,"kind":"mateMorph","entityType":2,"entityId":5002,"effect":7,"state":1,"ageMs":10}]""");
        status["combat"] = JsonNode.Parse("""{"hits":[{"attackerId":2001,"targetId":1001,"lastAgeMs":30}]}""");
        status["specialistWait"] = JsonNode.Parse("""{"seq":2,"seconds":30,"ageMs":5}""");

        var shown = ReceiveSnapshot.Parse(Element(status));
        Assert.Equal((true, 1001, 2), (shown.On, shown.Raid!.LeaderId, shown.Raid.Members.Count));
        // The room frame has no roomY, so RoomY reads as null.
        Assert.Equal((9, 1, (int?)null, 2, true), (shown.Room!.Map, shown.Room.RoomX, shown.Room.RoomY, shown.Room.Rewards.Count, shown.Room.NpcTalk is not null));
        Assert.Equal(new RoomPortal(0, 3, 4, 5, false), Assert.Single(shown.Room.Portals));
        Assert.Equal(new MissionCounter(24, 1, 3), shown.Room.Mission!.Kill);
        Assert.Equal(new MinimapMark(1, 2, 1), Assert.Single(shown.Room.Minimap));
        Assert.True(shown.Exchange!.PartnerOffers(1012));
        Assert.Equal(EffectSignalKind.MateMorph, Assert.Single(shown.Signals!).Kind);
        Assert.Single(shown.Combat!.AttackersOf(1001));
        Assert.Equal(new SpecialistWait(2, 30, 5), shown.SpecialistWait);
        Assert.Equal((1u, DialogAnswerKind.Choice, "group"), (shown.Dialog!.Sequence, shown.Dialog.Kind, shown.Dialog.Topic));

        Action<JsonObject>[] statusBreaches =
        [
            frame => frame["type"] = "scene",
            frame => frame.Remove("on"),
            frame => frame["dialog"]!["kind"] = "1",
            frame => frame["dialog"]!["sequence"] = -1,
            frame => frame["dialog"]!["ageMs"] = -1,
            frame => frame["signals"]![0]!["kind"] = "waved",
            frame => frame["room"]!["rewards"] = -1,
            frame => frame["gold"]!["gold"] = "many",
        ];
        // Each breach edits a fresh deep clone, so one breach cannot carry into the next case.
        foreach (var breach in statusBreaches)
        {
            var frame = status.DeepClone().AsObject();
            breach(frame);
            Assert.Throws<InvalidDataException>(() => ReceiveSnapshot.Parse(Element(frame)));
        }
        Action<JsonObject>[] stateBreaches =
        [
            frame => frame["map"]!["value"]!["id"] = 0,
            frame => frame["identity"]!["value"]!["id"] = 0,
            frame => frame["position"]!["value"]!["x"] = -1,
            frame => frame["hp"]!["value"]!["current"] = 5000,
            frame => frame["epochs"]!["scene"] = -1,
            frame => frame.Remove("buildSha256"),
        ];
        foreach (var breach in stateBreaches)
        {
            // AgentState builds a new node on each call, so no clone is needed here.
            var frame = world.AgentState();
            breach(frame);
            Assert.Throws<InvalidDataException>(() => AgentSnapshot.Parse(Element(frame)));
        }
        var state = AgentSnapshot.Parse(Element(world.AgentState()));
        // The sample's hp is 3200 of 4000, so the breach that sets current to 5000 goes above the
        // maximum.
        Assert.Equal((FieldValidity.Valid, new Vital(3200, 4000), 42), (state.Hp.Validity, state.Hp.Value, state.Identity.Value!.Level));
        Action<JsonObject>[] sceneBreaches =
        [
            frame => frame["scene"]!["value"]!["monsters"]![0]!["hpPercent"] = 101,
            frame => frame["scene"]!["value"]!.AsObject().Remove("items"),
            frame => frame.Remove("epochs"),
            frame => frame["scene"]!["value"]!["portals"]![0]!.AsObject().Remove("x"),
            frame => frame["scene"]!["value"]!["portals"]![0]!["toMap"] = 0,
        ];
        foreach (var breach in sceneBreaches)
        {
            var frame = world.SceneFrame();
            breach(frame);
            Assert.Throws<InvalidDataException>(() => SceneSnapshot.Parse(Element(frame)));
        }
        // A change to the world shows up in the next frame built, so the parsed scene reports
        // sitting along with the map's single portal.
        world.Character.Sitting = true;
        var scene = SceneSnapshot.Parse(Element(world.SceneFrame())).Scene.Value!;
        Assert.Equal((true, new NearbyPortal(144, 74, 2)), (scene.Sitting, Assert.Single(scene.Portals!)));
    }
}
