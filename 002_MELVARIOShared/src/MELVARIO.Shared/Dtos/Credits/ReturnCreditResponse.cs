namespace MELVARIO.Shared.Dtos.Credits;

/// <summary>
/// Returned when a credit is given back.
/// </summary>
/// <param name="CreditId">Identifier of the returned credit.</param>
/// <param name="SubmissionId">Submission owning the returned credit.</param>
public record ReturnCreditResponse(Guid CreditId, Guid SubmissionId);
