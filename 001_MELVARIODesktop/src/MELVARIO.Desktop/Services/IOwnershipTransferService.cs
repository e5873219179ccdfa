namespace MELVARIO.Desktop.Services;

/// <summary>
/// Orchestrates the two transfer directions.
/// </summary>
public interface IOwnershipTransferService
{
    /// <summary>
    /// Push — you own the device; pass it on by licence key.
    /// </summary>
    /// <param name="recipientEmail">The email of the account that receives the device.</param>
    Task<OwnershipTransferResult> PushAsync(
        Guid licenceKey, string recipientEmail, string acknowledgementText, CancellationToken ct = default);

    /// <summary>
    /// Pull — you already use the device; take it over.
    /// <paramref name="toAccountId"/> is null for you.
    /// </summary>
    Task<OwnershipTransferResult> PullAsync(
        Guid licenceKey, Guid? toAccountId, string acknowledgementText, CancellationToken ct = default);
}
