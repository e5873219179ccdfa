namespace MELVARIO.Shared.Dtos.Flash;

/// <summary>Abort-before-start. The client calls this ONLY if the service never started;
/// once writing has begun the write is committed and not auto-reversible. The server
/// re-checks eligibility — the fact that the service reported it never started is a
/// trigger, not proof, so it does not blanket-cancel that ECU's other credits.</summary>
public record CrossFlashAbortRequest(Guid LicenceKey, Guid ConsumedCreditId);

/// <summary>
/// Returned can be false after a call because the server re-checks eligibility; Reason is optional.
/// </summary>
public record CrossFlashAbortResponse(bool Returned, string? Reason = null);
