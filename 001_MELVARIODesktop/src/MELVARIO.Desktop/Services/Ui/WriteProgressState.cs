namespace MELVARIO.Desktop.Services.Ui;

/// <summary>
/// Pure state for the write progress overlay, so the phase-driven heading is unit tested without a
/// window. Percent buckets: 0% checks the write authorisation, 1-9% commits, 10-24% prepares,
/// 25-84% writes, 85-99% verifies the read-back, 100% finalises.
/// </summary>
public sealed class WriteProgressState
{
    /// <summary>Set once progress reaches 25%.</summary>
    public bool CancelLocked { get; private set; }

    /// <summary>The "don't disconnect" hint; set once the read-back phase starts.</summary>
    public string? Hint { get; private set; }

    /// <summary>
    /// Non-null after the first ReportPhase. From then on, percent reports no longer change
    /// StepText or Heading.
    /// </summary>
    private string? _phase;

    /// <summary>A phase becomes the step text, and the heading follows it. Once a phase has named the
    /// step, percent reports no longer move the text. The read-back phase sets the don't-disconnect hint.</summary>
    public void ReportPhase(string phase)
    {
        _phase = phase;
        StepText = phase;
        var heading = HeadingFor(phase);
        if (heading is not null) Heading = heading;
        // Matched by exact text, so callers must send this phase string verbatim. Nothing here
        // clears the hint once it is set.
        if (phase == "Reading ECU...")
            Hint = "The write did not verify. Reading the ECU back and reporting it to Talbetro — this read takes as long as a verify. Do not disconnect.";
    }

    /// <summary>The heading a phase implies; null keeps the previous heading.</summary>
    internal static string? HeadingFor(string phase) => phase switch
    {
        "Writing ECU..." => "Writing ECU",
        "Verifying ECU read-back..." => "Verifying ECU",
        "Reading ECU..." => "Reading ECU",
        _ => null,
    };

    public void ReportPercent(int pct)
    {
        // This runs before the phase check, so 25% locks cancel even after a phase has taken over
        // the text. Nothing unlocks it.
        if (pct >= 25) CancelLocked = true;
        if (_phase is not null) return;
        StepText = TextForPercent(pct);
        // Only the 25-84 and 85-99 buckets name a heading. Example: 30 gives "Writing ECU", 90
        // gives "Verifying ECU", and other buckets keep the current heading.
        var heading = HeadingFor(StepText);
        if (heading is not null) Heading = heading;
    }

    /// <summary>Percent → the bar's text.</summary>
    public static string TextForPercent(int pct)
    {
        // Negative values fall into the under-10 bucket, and anything from 100 up reads
        // "Finalising...".
        if (pct == 0) return "Checking write authorisation...";
        if (pct < 10) return "Committing with Talbetro...";
        if (pct < 25) return "Preparing...";
        if (pct < 85) return "Writing ECU...";
        if (pct < 100) return "Verifying ECU read-back...";
        return "Finalising...";
    }

    public string StepText { get; private set; } = "Checking write authorisation...";

    /// <summary>"Writing ECU" until a phase names otherwise.</summary>
    public string Heading { get; private set; } = "Writing ECU";
}
