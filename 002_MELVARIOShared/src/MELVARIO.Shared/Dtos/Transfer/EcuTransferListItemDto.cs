/*
 * One transfer row in a list: the licence key, the source, target and requesting accounts, an
 * optional approver, the status as a string, and nullable timestamps for completion, cancellation
 * and rejection.
 */
namespace MELVARIO.Shared.Dtos.Transfer;

public record EcuTransferListItemDto(
    Guid EcuOwnerTransferId,
    Guid LicenceKey,
    Guid FromAccountId,
    Guid ToAccountId,
    Guid RequestedByAccountId,
    Guid? ApprovedByAccountId,
    DateTimeOffset RequestedAt,
    string Status,
    string? Notes,
    string? RejectionReason,
    DateTimeOffset? CompletedAt,
    DateTimeOffset? CancelledAt,
    DateTimeOffset? RejectedAt
);
