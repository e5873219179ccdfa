/*
 * Describes one request to move a programmer device from one account to another, as a row in a
 * transfer list.
 */
namespace MELVARIO.Shared.Dtos.Device;

public record DeviceTransferListItemDto(
    Guid ProgrammerDeviceTransferId,
    Guid ProgrammerDeviceId,
    string CpuSerial,
    Guid FromAccountId,
    Guid ToAccountId,
    Guid RequestedByAccountId,
    Guid? ApprovedByAccountId,
    DateTimeOffset RequestedAt,
    string Status,
    string? Notes,
    string? RejectionReason
);
