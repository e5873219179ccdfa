namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// The pre-erase supply-voltage window, bound from the <c>FlashGate</c> settings section.
/// </summary>
public sealed class VoltageGateOptions
{
    /// <summary>Whether the gate refuses an erase outside the window.</summary>
    public bool IsEnabled { get; set; } = true;

    public int MinMillivolts { get; set; } = 11500;

    public int MaxMillivolts { get; set; } = 15000;

    /// <summary>Inside the window but below this, the supply is reported as low.</summary>
    public int LowMillivolts { get; set; } = 12000;

    /// <summary>How old a polled reading may be to stand in for a failed live read; 0 turns the fallback off.</summary>
    public int MaxPolledAgeMillis { get; set; } = 5000;

    /// <summary>How long to wait for a fresh polled reading.</summary>
    public int PolledWaitMillis { get; set; } = 2000;

    public VoltageBand Classify(int millivolts) =>
        millivolts < MinMillivolts || millivolts > MaxMillivolts ? VoltageBand.OutOfRange
        : millivolts < LowMillivolts ? VoltageBand.Low
        : VoltageBand.Ok;
}
