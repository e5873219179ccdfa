/*
 * Harness reference-data records: a full read shape with active flag and timestamps, and create
 * and update requests holding only editable fields.
 */
namespace MELVARIO.Shared.Dtos.ReferenceData;

public record HarnessDto(
    Guid         HarnessId,
    string       Name,
    string?      Description,
    string?      PartNumber,
    bool         IsActive,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

// ── Request types ─────────────────────────────────────────────────────────────

public record CreateHarnessRequest(
    string  Name,
    string? Description,
    string? PartNumber);

/// <summary>
/// Carries no harness id; its fields match the create request.
/// </summary>
public record UpdateHarnessRequest(
    string  Name,
    string? Description,
    string? PartNumber);
