/*
 * Immutable positional record that groups five Guid identifiers for one submission.
 */
namespace MELVARIO.Shared.Dtos.Submission;

public record ReconstructEcuResponse(
    Guid SubmissionId,
    Guid LicenceKey,
    Guid EcuModelId,
    Guid OwnerAccountId,
    Guid CoverageCreditId);
