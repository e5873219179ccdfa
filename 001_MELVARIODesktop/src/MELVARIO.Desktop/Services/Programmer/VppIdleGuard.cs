namespace MELVARIO.Desktop.Services.Programmer;

/// <summary>
/// Decides when the programming-voltage (VPP) rail may be dropped to its idle value. The drop
/// happens at most once per idle gap. It never happens while an erase or program operation is
/// still active, and only while the rail reads below the drop threshold. The one-drop latch
/// re-arms once the rail reads at or above the re-arm threshold (hysteresis), or on
/// <see cref="Rearm"/>.
/// </summary>
public sealed class VppIdleGuard
{
    private readonly int _offBelowMillivolts;
    private readonly int _rearmAtOrAboveMillivolts;
    private bool _alreadyDropped;

    /// <summary>
    /// The re-arm threshold is expected to be at or above the drop threshold. If it is lower, a
    /// reading between the two re-arms the latch and drops again on every call.
    /// </summary>
    public VppIdleGuard(int offBelowMillivolts, int rearmAtOrAboveMillivolts)
    {
        _offBelowMillivolts = offBelowMillivolts;
        _rearmAtOrAboveMillivolts = rearmAtOrAboveMillivolts;
    }

    /// <summary>True when the drop is enabled (the drop threshold is positive).</summary>
    public bool IsEnabled => _offBelowMillivolts > 0;

    /// <summary>
    /// Re-arm the one-drop latch without waiting for the rail to read at or above the re-arm
    /// threshold. A further drop is still suppressed while an operation is active.
    /// </summary>
    public void Rearm() => _alreadyDropped = false;

    /// <summary>
    /// Whether this millivolt reading is the start of an idle gap that should drop the rail.
    /// Returns true at most once until the latch is re-armed, so calling it every poll interval
    /// is safe.
    /// </summary>
    /// <param name="millivolts">Latest VPP rail reading.</param>
    /// <param name="operationActive">
    /// True if VPP is still known to be serving erase/program. Suppresses the drop.
    /// </param>
    public bool ShouldDrop(int millivolts, bool operationActive)
    {
        if (!IsEnabled) return false;
        // The re-arm runs before the operation check, so a high reading during an erase or program
        // still re-arms the latch.
        if (millivolts >= _rearmAtOrAboveMillivolts) _alreadyDropped = false;
        if (operationActive) return false;
        if (_alreadyDropped) return false;
        // The latch is set only on the call that returns true; suppressed calls leave it
        // untouched.
        if (millivolts >= _offBelowMillivolts) return false;
        _alreadyDropped = true;
        return true;
    }
}
