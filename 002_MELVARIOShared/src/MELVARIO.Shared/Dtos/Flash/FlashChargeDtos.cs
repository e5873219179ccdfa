/*
 * Paired request and response records for approving a retry, getting an audit block as hex, and
 * charging, each keyed by a licence key.
 */
namespace MELVARIO.Shared.Dtos.Flash;

public record ApproveRetryRequest(Guid LicenceKey);
public record ApproveRetryResponse(bool Approved, string Message);

public record AuditBlockRequest(Guid LicenceKey, Guid BinFileId, Guid ProgrammerDeviceId);
public record AuditBlockResponse(string AuditBlockHex);

/// <summary>
/// NominatedOwnerAccountId is optional and is null when the caller leaves it out.
/// </summary>
public record ChargeRequest(Guid LicenceKey, Guid BinFileId, Guid ProgrammerDeviceId, Guid? NominatedOwnerAccountId = null);
public record ChargeResponse(Guid? ConsumedCreditId);
