/*
 * Record with required submission and EcuModel Guids; the TuneVariant and BinFile Guids are
 * nullable.
 */
namespace MELVARIO.Shared.Dtos.Submission;

public record ResolveUnknownEcuModelResponse(
    Guid SubmissionId,
    Guid EcuModelId,
    Guid? TuneVariantId,
    Guid? BinFileId);
