namespace MELVARIO.Desktop.Services;

using MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// <see cref="IWritePreflight"/> implementation: checks the live supply voltage against the
/// voltage gate. A disabled gate or an unknown voltage reports no problem; an out-of-range
/// voltage reports one.
/// </summary>
public sealed class WritePreflight : IWritePreflight
{
    private readonly Func<double?> _liveVoltage;
    private readonly VoltageGateOptions _gate;

    public WritePreflight(Func<double?> liveVoltage, VoltageGateOptions gate)
    {
        _liveVoltage = liveVoltage;
        _gate = gate;
    }

    public IReadOnlyList<string> Problems()
    {
        var problems = new List<string>();
        if (!_gate.IsEnabled)
        {
            return problems;
        }

        var live = _liveVoltage();
        // No reading reports no problem, so an unreadable voltage never blocks a write.
        if (live is null)
        {
            return problems;
        }

        // Rounded to whole millivolts before classifying, e.g. 11.9996 V becomes 12000 mV.
        var millivolts = (int)Math.Round(live.Value * 1000.0);
        // Only OutOfRange adds a problem. Every other band passes.
        if (_gate.Classify(millivolts) != VoltageBand.OutOfRange)
        {
            return problems;
        }

        // Values are shown to one decimal, e.g. 9.87 V appears as 9.9 V.
        problems.Add(
            $"Supply voltage is {live.Value:0.0} V. It must be between {_gate.MinMillivolts / 1000.0:0.0} V " +
            $"and {_gate.MaxMillivolts / 1000.0:0.0} V to flash. Check the battery and the harness connections.");
        return problems;
    }
}
