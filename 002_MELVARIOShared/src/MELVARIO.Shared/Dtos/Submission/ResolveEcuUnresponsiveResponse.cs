namespace MELVARIO.Shared.Dtos.Submission;

/// <summary>
/// Response for the Brand Admin — Permit Ops ECU Unresponsive request-back resolution.
/// <c>HeldOpen</c> reports whether the submission was held open; the credit flags are
/// only set when credit movement took place.
/// </summary>
public record ResolveEcuUnresponsiveResponse(
    Guid SubmissionId,
    bool HeldOpen,
    string Resolution,
    bool? CreditReturned = null,
    bool? StockCreditRevoked = null);
