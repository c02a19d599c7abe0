// Stand-in for the game client with its agent loaded: one game client window.
// Usage: NostaleClientX <world.json> <game folder>
// Runs from the game folder (writing the made-up game data there when it has none), reads the
// world file and serves the agent's pipe for its own process until stopped.
using System.Diagnostics;
using System.Runtime.InteropServices;
using SolnoRio.Loader.Stubs;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: NostaleClientX <world.json> <game folder>");
    return 2;
}
var world = World.Load(Path.GetFullPath(args[0]));
Directory.CreateDirectory(args[1]);
Environment.CurrentDirectory = args[1];
if (!Directory.Exists("NostaleData"))
    GameDataMaker.Make(".");
using var self = Process.GetCurrentProcess();
await using var host = new AgentPipeHost(world, self.ProcessName, self.Id);
Console.WriteLine($"{world.Character.Name} ({self.ProcessName} {self.Id}) serves {host.PipeName}");
var stop = new TaskCompletionSource();
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal => { signal.Cancel = true; stop.TrySetResult(); });
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; stop.TrySetResult(); });
await stop.Task;
return 0;
