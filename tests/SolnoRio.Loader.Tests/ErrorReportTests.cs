/*
 * Tests the error reporter end to end, and a memory alarm that raises and clears at different
 * levels. An error logged through LoaderLog while a LicensingStart is open has the character name,
 * a number and a user path scrubbed out. It is kept in the temp folder and picked up again by a
 * second LicensingStart over the same folder. It is then sent as one JSON batch to a local
 * receiver and leaves the pending list. The memory test feeds a fixed queue of readings and traces
 * when the alarm raises and clears.
 */
using System.Text.Json;
using SolnoRio.Loader.Core;
using SolnoRio.Loader.Core.Licensing;
using SolnoRio.Stubs;
using Xunit;

namespace SolnoRio.Loader.Tests;

/// <summary>The reporter keeps every error the process logs: these run alone, after the others.</summary>
[Collection(nameof(SettingsScreenTests))]
public class ErrorReportTests
{
    [Fact]
    public async Task AnErrorLoggedIsKeptAcrossARestartAndSentInOneBatch()
    {
        using var receiver = new ErrorReportReceiver();
        var folder = TestSigner.TempFolder();
        // The person agreed to reports earlier.
        new ErrorReportIdentity { Consent = true }.Save(Path.Combine(folder, "report-identity.json"));
        var beta = new BetaSettings(new Uri("https://beta.test/manifest.json"), receiver.Url, PinnedKeys.Empty);
        // Each call builds a new start over the same folder and secret file, so the second one
        // sees what the first stored. With startTimers false, the test itself decides when to
        // send, and Names gives the character names that scrubbing replaces.
        LicensingStart Start() => new(folder, new FileSecretStore(Path.Combine(folder, "secrets.json")), new RecordingUpdateApplier(),
            new HttpClient(), null, beta, new SemVer(1, 2, 3), Plan.Free, () => true, () => false, startTimers: false) { Names = () => ["Aragorn"] };

        ErrorSignature seen;
        using (var first = Start())
        {
            // The error is thrown and caught so it carries a stack trace. Its message holds a
            // character name, a number and a user folder path for scrubbing to remove.
            try { throw new InvalidOperationException("Aragorn lost 1234567 gold at C:\\Users\\aragorn\\x"); }
            catch (InvalidOperationException error) { LoaderLog.Error("reports.test", error); }
            seen = Assert.Single(first.Reporter!.Pending, item => item.Key == "reports.test");
            // The check drops the first letter and ignores case, so it fails if either the
            // capitalised name or the lowercase folder in the path survives.
            Assert.DoesNotContain("ragorn", seen.Text, StringComparison.OrdinalIgnoreCase);
            // The name becomes "char-" plus the identity's hash of it, and the number becomes a
            // value starting with "n-".
            Assert.StartsWith($"char-{first.Identity!.Hash("Aragorn")} lost n-", seen.Text);
            Assert.Equal("System.InvalidOperationException", seen.Type);
            // Either frame form is accepted, since the throwing frame of an async test may show as
            // MoveNext rather than the method name.
            Assert.Contains(seen.Frames, frame => frame.EndsWith(nameof(AnErrorLoggedIsKeptAcrossARestartAndSentInOneBatch), StringComparison.Ordinal)
                || frame.Contains("MoveNext", StringComparison.Ordinal));
        }
        // Nothing is sent during the first run, so the error only reaches the second start through
        // what was kept on disk.
        Assert.Empty(receiver.Batches);

        using var second = Start();
        Assert.Contains(second.Reporter!.Pending, item => item.Sig == seen.Sig && item.Text == seen.Text);
        Assert.True(await second.Reporter.SendAsync(CancellationToken.None));
        using var batch = JsonDocument.Parse(Assert.Single(receiver.Batches));
        var root = batch.RootElement;
        Assert.Equal("solnorio.report/v1", root.GetProperty("schema").GetString());
        Assert.Equal(second.Identity!.Install, root.GetProperty("install").GetString());
        Assert.Equal(("1.2.3", "free"), (root.GetProperty("version").GetString(), root.GetProperty("plan").GetString()));
        Assert.Contains(root.GetProperty("signatures").EnumerateArray(), item => item.GetProperty("sig").GetString() == seen.Sig
            && item.GetProperty("count").GetInt32() == 1 && item.GetProperty("text").GetString() == seen.Text);
        // After a successful send, the signature no longer waits in the pending list.
        Assert.DoesNotContain(second.Reporter.Pending, item => item.Sig == seen.Sig);
    }

    [Fact]
    public void TheMemoryAlarmRaisesAtNinetyAndClearsUnderEightyFive()
    {
        // Readings in order: 80 stays clear, 90 raises, 88 and a missing reading keep it raised,
        // 85 is not below 85 so it stays raised, 84 clears, and 89 stays clear because it is under
        // 90. Check returns true only on the raise and the clear.
        var readings = new Queue<int?>([80, 90, 88, null, 85, 84, 89]);
        var alarm = new MemoryAlarm(() => readings.Dequeue());
        Assert.False(alarm.Check());
        Assert.True(alarm.Check());
        Assert.True(alarm.Raised);
        Assert.False(alarm.Check());
        Assert.False(alarm.Check());
        Assert.True(alarm.Raised);
        Assert.Null(alarm.Percent);
        Assert.False(alarm.Check());
        Assert.True(alarm.Check());
        Assert.False(alarm.Raised);
        Assert.False(alarm.Check());
        Assert.Equal(89, alarm.Percent);
    }
}
