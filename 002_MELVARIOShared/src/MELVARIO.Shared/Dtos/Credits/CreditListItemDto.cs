using System;

namespace MELVARIO.Shared.Dtos.Credits;

// Flat wire shape for a single credit, carrying the owner, licence group,
// consumption and revocation details in one record.
public record CreditListItemDto(
    Guid CreditId,
    Guid OwnerAccountId,
    string OwnerName,
    string OwnerEmail,
    Guid? AppliedViaAccountId,
    Guid LicenceGroupId,
    string LicenceGroupName,
    Guid? LicenceKey,
    string Status,
    string PurchaseTransactionRef,
    DateTimeOffset? ConsumedAt,
    Guid? ConsumedByAccountId,
    Guid? ConsumedViaProgrammerDeviceId,
    DateTimeOffset? RevokedAt,
    Guid? RevokedByAccountId,
    string? RevokedReason,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
