/*
 * Result of an ECU write; the credit and owner account ids default to null.
 */
using MELVARIO.Shared.Enums;

namespace MELVARIO.Shared.Dtos.Flash;

public record WriteEcuResponse(
    bool Success,
    Guid LicenceKey,
    string Message,
    EcuStatus ResultingStatus,
    Guid? ConsumedCreditId = null,
    Guid? OwnerAccountId = null);
