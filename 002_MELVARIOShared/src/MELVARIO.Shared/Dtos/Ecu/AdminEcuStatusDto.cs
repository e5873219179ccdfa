/*
 * Immutable records carry ECU data for an admin view. Each entry joins the ECU's identity, its
 * installed and original tune, its owner and its flash history, and a page record groups entries
 * with paging values.
 */
using System;
using System.Collections.Generic;

namespace MELVARIO.Shared.Dtos.Ecu
{
    /// <summary>
    /// Nullable fields hold flash and verification details that may be absent. The last two default
    /// to null, so callers may leave them out.
    /// </summary>
    public record AdminEcuDto(
        Guid LicenceKey,
        string EcuModel,
        string Engine,
        string Manufacturer,
        string EcuStatus,
        string InstalledTune,
        Guid? TuneVariantId,
        List<string> CoveredGroups,
        Guid OwnerAccountId,
        string OwnerName,
        string OwnerEmail,
        string OwnerRole,
        Guid? FlashedByAccountId,
        string? FlashedByName,
        DateTimeOffset? LastFlashedAt,
        DateTimeOffset? OriginallyFlashedAt,
        string? OriginalTune,
        string? ProgrammerSerial,
        DateTimeOffset? RtsVerifiedAt = null,
        string? InstalledTuneStatus = null);

    /// <summary>
    /// Items holds the entries, with three paging integers beside them.
    /// </summary>
    public record AdminEcuPageResponse(
        List<AdminEcuDto> Items,
        int TotalCount,
        int Page,
        int PageSize);
}
