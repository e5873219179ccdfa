/*
 * Plain request and response records for closing submissions, one of which also takes an optional
 * audit hex string; the only logic is the alternate constructor and the primary-bin property on
 * the bin-file request.
 */
using System.Text.Json.Serialization;

namespace MELVARIO.Shared.Dtos.Submission;

public record FreeReadCloseRequest(string? AuditBlockHex = null);

public record FreeReadCloseResponse(
    Guid SubmissionId,
    string Resolution,
    bool AuditValid,
    bool? CreditReturned = null,
    bool? StockCreditRevoked = null,
    bool? CapWarning = null,
    string? CapMessage = null);

/// <summary>
/// JsonConstructor picks the list-taking primary constructor for System.Text.Json, since the record
/// has two public constructors.
/// </summary>
[method: JsonConstructor]
public record RecogniseAlnovexRequest(
    IReadOnlyList<Guid> BinFileIds,
    string? AdminNotes = null,
    bool GrantCoverage = false)
{
    /// <summary>
    /// Wraps a single id in a one-element collection, so PrimaryBinFileId returns that id.
    /// </summary>
    public RecogniseAlnovexRequest(Guid BinFileId, string? AdminNotes = null, bool GrantCoverage = false)
        : this([BinFileId], AdminNotes, GrantCoverage) { }

    /// <summary>First bin in the set. Null or empty list → Guid.Empty.</summary>
    public Guid PrimaryBinFileId => BinFileIds?.Count > 0 ? BinFileIds[0] : Guid.Empty;
}

public record RecogniseAlnovexResponse(
    Guid SubmissionId,
    Guid RecognisedLicenceGroupId,
    string Resolution);

/// <summary>
/// StockLicenceGroupId is a non-nullable Guid, so omitting it yields Guid.Empty.
/// </summary>
public record ReconstructEcuRequest(
    Guid EcuModelId,
    Guid OwnerAccountId,
    Guid? CurrentBinFileId = null,
    Guid? OriginallyFlashedBinFileId = null,
    DateTimeOffset? OriginallyFlashedAt = null,
    Guid? OriginallyFlashedByAccountId = null,
    Guid? OriginallyFlashedViaProgrammerDeviceId = null,
    Guid StockLicenceGroupId = default,
    string? AdminNotes = null);
