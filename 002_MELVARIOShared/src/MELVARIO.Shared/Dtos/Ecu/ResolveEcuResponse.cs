using MELVARIO.Shared.Enums;

namespace MELVARIO.Shared.Dtos.Ecu;

/// <summary>
/// Response body for GET /api/v1/ecus/resolve. Carries the resolved ECU state and the command allowlist.
/// EcuModelId / ModelNumber / BinSizeBytes are populated by the Alnovex bootstrap readers for Detected Alnovex Verified
/// responses.
/// Alnovex Licence Group authorisation adds:
/// IsAlnovexLicensed flags whether the caller's MELVARIO Group
/// holds a Alnovex, or Alnovex archive, Licence Group;
/// RecognisedLicenceGroupId / RecognisedLicenceGroupName expose
/// the Group the resolver bound the Alnovex Licence to under first-match precedence;
/// EntitledGroups is the full set of Alnovex Licence Groups the caller's MELVARIO Group holds, used by the client for
/// the multi-Alnovex-licence disambiguation prompt;
/// DuplicateAlnovexKey fires when the caller holds multiple Alnovex
/// Licence Groups and either the ECU's key colours do not match any single owned Group or none of their Groups hold a
/// Licence for the ECU's key colour;
/// EngineName and MelvarioBaseId flow into the Audit Record via
/// the ECUs response DTO so the Modify page's persist step does not have to round-trip to resolve them.
/// </summary>
public record ResolveEcuResponse(
    EcuStatus Status,
    EcuSummaryDto? Ecu,
    AllowedCommandsDto Commands,
    string? BlockReason,
    Guid? EcuModelId,
    string? ModelNumber,
    int BinSizeBytes,
    int? ChecksumType,
    bool IsAlnovexLicensed = false,
    Guid? RecognisedLicenceGroupId = null,
    string? RecognisedLicenceGroupName = null,
    IReadOnlyList<AlnovexEntitledGroupDto>? EntitledGroups = null,
    bool DuplicateAlnovexKey = false,
    string? EngineName = null,
    int? MelvarioBaseId = null,
    Guid? AwaitingFreeReadSubmissionId = null);
