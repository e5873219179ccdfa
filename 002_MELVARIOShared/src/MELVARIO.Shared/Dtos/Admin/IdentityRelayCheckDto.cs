namespace MELVARIO.Shared.Dtos.Admin;

/// <summary>
/// Result of the admin relay TENANT/CLIENT pin check.
/// Secrets are never part of this shape or the audit.
/// </summary>
public record class IdentityRelayCheckDto(
    string Outcome,
    string Provider,
    string TenantId,
    string ClientId,
    string? IssuerDomain,
    string? Detail,
    DateTimeOffset CheckedAt);
