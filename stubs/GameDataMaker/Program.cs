// Stand-in for the game client's data files: writes a made-up game folder.
// Usage: dotnet run --project stubs/GameDataMaker -- <folder> [source.json]
if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: GameDataMaker <folder> [source.json]");
    return 2;
}
SolnoRio.Loader.Stubs.GameDataMaker.Make(args[0], args.Length == 2 ? File.ReadAllText(args[1]) : null);
Console.WriteLine($"game data written to {Path.GetFullPath(args[0])}");
return 0;
