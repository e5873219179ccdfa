using MELVARIO.Desktop.Services.Ecu;

namespace MELVARIO.Desktop.Views.Dialogs;

/// <summary>
/// Copy and visibility rules for the "Read ECU" progress dialog, kept
/// separate from the window so they can be tested without any UI.
/// </summary>
public static class EcuReadProgressCopy
{
    public const string Title = "Reading ECU";
    public const string Heading = "Reading ECU";
    public const string Hint = "Reading the ECU and sending it to Talbetro — do not disconnect. This is read-only; nothing is written.";

    /// <summary>
    /// Values of 0 or less mean the read hasn't begun, and 100 or more means it is submitting. For
    /// example, 57 shows "Reading ECU...".
    /// </summary>
    public static string StepFor(int pct) => pct switch
    {
        <= 0 => "Preparing to read...",
        >= 100 => "Submitting to Talbetro...",
        _ => "Reading ECU...",
    };

    /// <summary>
    /// Cancel is offered at every phase of the read.
    /// </summary>
    public static bool CancelStaysAvailable(int pct) => true;
}
