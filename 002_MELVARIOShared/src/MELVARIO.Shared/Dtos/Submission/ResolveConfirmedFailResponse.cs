namespace MELVARIO.Shared.Dtos.Submission;

/// <summary>
/// Minimal response for the Confirmed Fail cancel reasons
/// (cannot_install / insufficient_env_data / test_comparison_failure).
/// </summary>
public record ResolveConfirmedFailResponse(
    Guid SubmissionId,
    bool CreditReturned,
    bool StockCreditRevoked);
