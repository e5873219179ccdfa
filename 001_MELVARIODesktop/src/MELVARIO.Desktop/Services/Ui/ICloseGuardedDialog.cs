namespace MELVARIO.Desktop.Services.Ui;

/// <summary>
/// A progress dialog whose operation cannot be cancelled — interrupting a flash leaves the ECU to be
/// recovered by other means. The Closing veto stops the operator dismissing it; this is the internal
/// override for when the operation has genuinely finished.
/// </summary>
internal interface ICloseGuardedDialog
{
    /// <summary>Stop vetoing a close — call only once the operation has finished.</summary>
    void PermitClose();
}
