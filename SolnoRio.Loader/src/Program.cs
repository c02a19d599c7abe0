using Avalonia;

namespace SolnoRio.Loader;

/// <summary>The program's start: reads the command line, starts the allocation watch and the window.</summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // A run of one account or of a party plan goes without the window.
        if (AgentRun.Run(args, Console.Out) is { } code)
            return code;
        ReadOptions(args);
        using var watch = AllocationWatch.Start();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// <c>--minimized</c> starts the window minimized; <c>--section &lt;id&gt;</c> (or a bare id)
    /// names the settings page to open; <c>--game-process &lt;name&gt;</c> names the game clients'
    /// process (the game client's own name by default).
    /// </summary>
    public static void ReadOptions(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--minimized")
                LoaderOptions.StartMinimized = true;
            else if (args[i] == "--section" && i + 1 < args.Length)
                LoaderOptions.InitialSection = args[++i];
            else if (args[i] == "--game-process" && i + 1 < args.Length)
                LoaderOptions.GameProcess = args[++i];
            else if (!args[i].StartsWith('-'))
                LoaderOptions.InitialSection = args[i];
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
