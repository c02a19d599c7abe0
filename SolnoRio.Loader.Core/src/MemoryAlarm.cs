namespace SolnoRio.Loader.Core;

/// <summary>
/// Whether the machine is running out of memory enough that the runs should stop, with hysteresis
/// so one reading near the line does not flap the runs.
///
/// The probe is injected so the alarm is decided without reading the machine in tests.
/// </summary>
public sealed class MemoryAlarm
{
    private Func<int?> _probe;

    public MemoryAlarm( Func<int?> probe ) => _probe = probe;

    /// <summary>Raise at 90% of the memory in use.</summary>
    public const int RaisePercent = 90;

    /// <summary>Clear at 85%: the gap is the hysteresis, so the moment the runs may go on cannot be the moment they stopped.</summary>
    public const int ClearPercent = 85;

    /// <summary>Whether the runs are stopped for lack of memory.</summary>
    public bool Raised { get; private set; }

    /// <summary>The last reading, for the host to show.</summary>
    public int? Percent { get; private set; }

    /// <summary>Reads the machine once and reports whether the alarm changed, so the host can log the moment and not every beat. A reading that cannot be taken changes nothing.</summary>
    public bool Check()
    {
        Percent = _probe();
        // A failed reading leaves Raised as it was, though Percent becomes null.
        if ( Percent is not { } percent )
        {
            return false;
        }
        // A raised alarm stays up until the reading falls below 85, and a clear one goes up only
        // at 90. A reading of 88 therefore keeps either state as it is.
        var raised = Raised ? percent >= ClearPercent : percent >= RaisePercent;
        if ( raised == Raised )
        {
            return false;
        }
        Raised = raised;
        return true;
    }
}
