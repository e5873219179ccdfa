using System;
using System.Collections.Generic;

namespace MELVARIO.Shared.Dtos.ActivityLog;

/// <summary>
/// One row of the activity-log listing: a worked-on ECU with its licence,
/// owner, tune state, performance metadata and last-work timestamps.
/// </summary>
public record WorkedOnEcuDto(
    Guid LicenceKey,
    Guid OwnerAccountId,
    string? OwnerName,
    bool OwnerEmailVerified,
    string? EcuModel,
    string? Engine,
    string EcuStatus,
    string? InstalledTune,
    string? TuneStatus,
    bool IsSupercharged,
    List<string> CoveredGroups,
    DateTimeOffset? LastFlashedAt,
    DateTimeOffset? LastDetectedAt,
    DateTimeOffset LastWorkedOnAt,
    DateTimeOffset? RtsVerifiedAt = null,
    string? LicenceGroup = null,
    int? HpRating = null,
    string? FuelGrade = null,
    int? RpmLimit = null,
    string? VersionLabel = null,
    Guid PublicId = default);
