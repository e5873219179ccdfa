namespace MELVARIO.Shared.Dtos.Flash;

/// <summary>
/// <c>Outcome</c> is one of:
///   - "match"          — read-back matched source.
///   - "mismatch"       — read-back did NOT match.
///   - "verify-skipped" — operation did not include a verify step.
/// </summary>
public record FullVerifyResponse(
    string Outcome,
    string? Reason = null);
