namespace MELVARIO.Shared.Dtos.Ecu;

/// <summary>
/// Result of an owner nomination: the nominee's display details plus, optionally,
/// an inline customer token and its expiry.
/// </summary>
public record NominateOwnerResponse(
    Guid? AccountId,
    string DisplayName,
    string Email,
    string InlineCustomerToken,
    DateTimeOffset? TokenExpiresAt);
