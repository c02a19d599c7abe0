/*
 * These tests check three things. Command-line flags reach the static LoaderOptions, and a window
 * built from them opens minimized. The allocation watch writes perf.gc, perf.pipe and perf.turn
 * log lines that carry the figures fed into the Platform stats. LoaderLog writes one parsed JSON
 * line per event. Log checks read back every log file in the shared per-process test folder, so
 * they look for event names or take the latest line.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using SolnoRio.Loader.Core;
using Xunit;

namespace SolnoRio.Loader.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void TheCommandLineReachesTheOptionsAndTheWindowStartsMinimized()
    {
        // ReadOptions writes process-wide static options, which is why the test clears them before
        // it returns.
        Program.ReadOptions(["--minimized", "--section", "combat"]);
        Assert.True(LoaderOptions.StartMinimized);
        Assert.Equal("combat", LoaderOptions.InitialSection);

        // The state is set before Show so the window opens already minimized.
        var window = new MainWindow { WindowState = LoaderOptions.StartMinimized ? WindowState.Minimized : WindowState.Normal };
        window.Show();
        Assert.True(window.IsVisible);
        Assert.Equal(WindowState.Minimized, window.WindowState);
        window.Close();
        // The options are the process's: the other window tests start without them.
        (LoaderOptions.StartMinimized, LoaderOptions.InitialSection) = (false, null);
    }

    [Fact]
    public void TheAllocationWatchWritesItsThreeLinesEachWindow()
    {
        Platform.PipeStats.Add(42, 100, 300);
        Platform.TurnStats.Add(12.5);
        using var watch = AllocationWatch.Start();
        // The window is a minute: the report the timer would run is run at once.
        typeof(AllocationWatch).GetMethod("Report", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(watch, null);

        Assert.NotEmpty(TestSetup.LogLines("perf.gc"));
        // The latest line is taken because other tests in the process may already have reported
        // into the same folder.
        var pipes = TestSetup.LogLines("perf.pipe").Last().GetProperty("fields").GetProperty("pipes");
        Assert.Contains(pipes.EnumerateArray(), pipe => pipe.GetProperty("pid").GetInt32() == 42 && pipe.GetProperty("bytesIn").GetInt64() == 300);
        // This is at least one rather than exactly one, because TurnStats is static and other
        // tests can add turns to the same window.
        Assert.True(TestSetup.LogLines("perf.turn").Last().GetProperty("fields").GetProperty("turns").GetProperty("turns").GetInt64() >= 1);
        // Each window starts from zero.
        Assert.Contains("\"turns\":0", System.Text.Json.JsonSerializer.Serialize(Platform.TurnStats.Take()));
    }

    [Fact]
    public void LoaderLogWritesOneJsonLinePerEvent()
    {
        LoaderLog.Info("test.info", new { map = 1, name = "x" });
        // An unnamed tuple element serializes under its field name, so the pair appears in the log
        // as Item1 and Item2.
        LoaderLog.Error("test.error", new InvalidOperationException("broken"), ("a", 2));

        // Single needs exactly one matching line across all log files, so these event names must
        // not be used by any other test.
        var info = Assert.Single(TestSetup.LogLines("test.info"));
        Assert.Equal(1, info.GetProperty("fields").GetProperty("map").GetInt32());
        var error = Assert.Single(TestSetup.LogLines("test.error"));
        Assert.Equal("System.InvalidOperationException", error.GetProperty("error").GetString());
        Assert.Equal("broken", error.GetProperty("message").GetString());
        Assert.Equal(2, error.GetProperty("fields").GetProperty("Item2").GetInt32());
    }
}
