namespace MELVARIO.Shared.Dtos.Account;

/// <summary>
/// A customer-account (not lead) visible to the current dealer. Returned by
/// <c>GET /api/v1/accounts/dealer-scope/customers</c> and powers the session
/// launcher's "Existing customers" picker.
/// </summary>
public record DealerCustomerDto(
    Guid AccountId,
    string Email,
    string DisplayName);
