/*
 * Immutable positional record summarising one credit: its licence group, status, issue time and
 * nullable consumption details.
 */
using MELVARIO.Shared.Enums;

namespace MELVARIO.Shared.Dtos.Credits;

/// <summary>
/// LicenceKey, InvoiceReference and ConsumedAt are nullable, so a summary can omit them.
/// </summary>
public record CreditSummaryDto(
    Guid              CreditId,
    Guid              LicenceGroupId,
    string            LicenceGroupName,
    CreditStatus      Status,
    Guid?             LicenceKey,
    string?           InvoiceReference,
    DateTimeOffset    IssuedAt,
    DateTimeOffset?   ConsumedAt);
