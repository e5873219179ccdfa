/*
 * Response record that carries only a Guid identifying the submitted verify-failure report.
 */
namespace MELVARIO.Shared.Dtos.Flash;

public record PostVerifyFailureResponse(Guid SubmissionId);
