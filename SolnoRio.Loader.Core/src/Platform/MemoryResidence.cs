using System.Diagnostics;

namespace SolnoRio.Loader.Platform;

/// <summary>One reading of this process's memory residence.</summary>
public sealed record MemoryReading(long WorkingSetMb, long MinimumMb, bool Hard, uint PageFaults);

/// <summary>
/// What the OS says of this process's and this machine's memory, as .NET reads it where it runs:
/// the process through <see cref="Process"/>, the machine through /proc where there is one.
/// </summary>
public static class MemoryResidence
{
    /// <summary>The process's working set, its minimum and its page faults; null where the OS gives none.</summary>
    public static MemoryReading? Check()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            var faults = PageFaults();
            if (faults is null)
                return null;
            // The minimum is a limit the OS only advises here: nothing enforces it hard.
            return new MemoryReading(process.WorkingSet64 / 1048576, (long)process.MinWorkingSet / 1048576, false, faults.Value);
        }
        catch (Exception e) when (e is PlatformNotSupportedException or InvalidOperationException or IOException) { return null; }
    }

    /// <summary>The machine's committed memory as a percentage of its commit limit; null where unknown.</summary>
    public static double? CommitPercent()
    {
        var info = MemInfo();
        return info.TryGetValue("Committed_AS", out var committed) && info.TryGetValue("CommitLimit", out var limit) && limit > 0
            ? Math.Round(100.0 * committed / limit, 1)
            : null;
    }

    /// <summary>The machine's available RAM in MB; null where unknown.</summary>
    public static long? AvailableRamMb()
        => MemInfo().TryGetValue("MemAvailable", out var available) ? available / 1024 : null;

    // Minor plus major faults: fields 10 and 12 of /proc/self/stat, counted after the command's parenthesis.
    static uint? PageFaults()
    {
        if (!File.Exists("/proc/self/stat"))
            return null;
        var stat = File.ReadAllText("/proc/self/stat");
        var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
        return (uint)(ulong.Parse(fields[7]) + ulong.Parse(fields[9]));
    }

    // kB values of /proc/meminfo by name; empty where there is none.
    static Dictionary<string, long> MemInfo()
    {
        var values = new Dictionary<string, long>(StringComparer.Ordinal);
        if (!File.Exists("/proc/meminfo"))
            return values;
        foreach (var line in File.ReadLines("/proc/meminfo"))
        {
            var parts = line.Split(':', 2);
            if (parts.Length == 2 && long.TryParse(parts[1].Trim().Split(' ')[0], out var kb))
                values[parts[0]] = kb;
        }
        return values;
    }
}
