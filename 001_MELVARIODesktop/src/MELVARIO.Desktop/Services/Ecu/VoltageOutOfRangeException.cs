namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Thrown before the erase when the supply voltage is outside the flash gate's window.
/// Nothing has been written to the ECU.
/// </summary>
public sealed class VoltageOutOfRangeException : Exception
{
    public VoltageOutOfRangeException(int actualMillivolts, int minMillivolts, int maxMillivolts)
        : base(
            $"The supply voltage is {actualMillivolts / 1000.0:0.0} V. It must be between {minMillivolts / 1000.0:0.0} V " +
            $"and {maxMillivolts / 1000.0:0.0} V to write, so nothing was written. Check the battery and the harness connections.")
    {
        ActualMillivolts = actualMillivolts;
        MinMillivolts = minMillivolts;
        MaxMillivolts = maxMillivolts;
    }

    public int ActualMillivolts { get; }
    public int MinMillivolts { get; }
    public int MaxMillivolts { get; }
}
