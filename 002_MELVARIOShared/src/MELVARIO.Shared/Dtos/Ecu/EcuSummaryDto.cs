using MELVARIO.Shared.Enums;

namespace MELVARIO.Shared.Dtos.Ecu;

/// <summary>
/// CurrentBinFileId defaults to null so callers may omit it; as optional, it must stay last.
/// </summary>
public record EcuSummaryDto(
    Guid LicenceKey,
    string EcuModel,
    string Engine,
    string? InstalledTune,
    TuneStatus? TuneStatus,
    EcuStatus Status,
    bool IsSupercharged,
    IReadOnlyList<string> LicencedGroups,
    Guid OwnerAccountId,
    string OwnerName,
    string OwnerEmail,
    DateTimeOffset? LastFlashedAt,
    // The bin the ECU is currently running, if any.
    Guid? CurrentBinFileId = null);
