/*
 * Collects the outcome of an ECU write for display.
 */
using System.Collections.Generic;

namespace MELVARIO.Desktop.Services.Ui;

public sealed record WriteFlowSummary(
    bool FlashOk,
    bool VerifyOk,
    string Outcome,
    string InstalledTune,
    string EcuStatus,
    IReadOnlyList<string> Coverage,
    string Recovery,
    bool ShowSendServiceEmail)
{
    /// <summary>
    /// True only when flash and verify both passed.
    /// </summary>
    public bool Success => FlashOk && VerifyOk;
}
