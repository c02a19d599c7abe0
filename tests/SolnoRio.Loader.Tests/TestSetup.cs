using Avalonia;
using Avalonia.Headless;
using SolnoRio.Loader.Core;

[assembly: AvaloniaTestApplication(typeof(SolnoRio.Loader.Tests.TestSetup))]

namespace SolnoRio.Loader.Tests;

/// <summary>The headless application the view tests run in, and the log folder every test writes to.</summary>
public static class TestSetup
{
    public static readonly string LogFolder = Path.Combine(Path.GetTempPath(), "solnorio-tests-" + Environment.ProcessId);

    static TestSetup() => LoaderLog.Directory = LogFolder;

    /// <summary>Points the log at the test folder before any test writes to it.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Start() => LoaderLog.Directory = LogFolder;

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>The log's lines, parsed, whose event name is <paramref name="eventName"/>.</summary>
    public static List<System.Text.Json.JsonElement> LogLines(string eventName)
        => Directory.Exists(LogFolder)
            ? Directory.EnumerateFiles(LogFolder, "loader-*.log")
                .SelectMany(File.ReadAllLines)
                .Select(line => System.Text.Json.JsonDocument.Parse(line).RootElement)
                .Where(line => line.GetProperty("event").GetString() == eventName)
                .ToList()
            : [];
}
