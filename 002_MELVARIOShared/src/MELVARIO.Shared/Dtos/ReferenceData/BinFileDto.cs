/*
 * Carries one bin file's tune variant, ECU, engine and manufacturer details, hash, status, and
 * release and supersession details as a single immutable record.
 */
namespace MELVARIO.Shared.Dtos.ReferenceData;

/// <summary>
/// As a positional record, it compares equal by member values; TuneId, Comments and the
/// supersession members are nullable, but ReleasedAt is not.
/// </summary>
public record BinFileDto(
    Guid BinFileId,
    Guid TuneVariantId,
    string TuneVariantDisplayName,
    string EcuModelNumber,
    string EngineName,
    string Manufacturer,
    long? TuneId,
    string VersionLabel,
    string Sha256Hash,
    string CreatedFromFile,
    string Status,
    string? Comments,
    Guid? PromotedFromSubmissionId,
    Guid? ReleasedByAccountId,
    DateTimeOffset ReleasedAt,
    DateTimeOffset? SupersededAt,
    Guid? SupersededByBinFileId,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt
);
