/*
 * Immutable record describing one ECU for its owner, with nullable fields for details that may be
 * absent.
 */
using System;
using System.Collections.Generic;

namespace MELVARIO.Shared.Dtos.Ecu;

/// <summary>
/// Every parameter from HasPendingTransfer onward has a default, so callers may leave it out;
/// PublicId then becomes Guid.Empty.
/// </summary>
public record MyEcuDto(
    Guid? LicenceKey,
    string? EcuModel,
    string? Engine,
    string? EcuStatus,
    string? InstalledTune,
    string? TuneStatus,
    bool IsSupercharged,
    List<string>? CoveredGroups,
    DateTimeOffset? LastFlashedAt,
    DateTimeOffset? LastDetectedAt,
    bool NeedsAttention,
    bool HasPendingTransfer = false,
    DateTimeOffset? RtsVerifiedAt = null,
    string? LicenceGroup = null,
    int? HpRating = null,
    string? FuelGrade = null,
    int? RpmLimit = null,
    string? VersionLabel = null,
    Guid PublicId = default
);
