namespace MELVARIO.Desktop.Services;

/// <summary>The outcome of asking for a device to be transferred.</summary>
public enum DeviceTransferRequestResult
{
    /// <summary>
    /// Only Requested means a new request was made. The others say why none was.
    /// </summary>
    Requested,
    AlreadyPending,
    NotForeignOwned,
    Failed,
}
