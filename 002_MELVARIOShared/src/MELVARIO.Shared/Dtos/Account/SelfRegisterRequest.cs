namespace MELVARIO.Shared.Dtos.Account;

/// <summary>
/// Public self-register customer-lead request. Unauthenticated; creates a
/// <c>Customer</c> account with <c>CreatedVia="SelfRegister"</c> and
/// <c>IsActive=false</c> pending dealer promotion. See the
/// "Inline Customer Sessions / Dealer Scoping / Customer Self-Register" spec
/// section 2.5.
/// </summary>
public record SelfRegisterRequest(
    string Email,
    string FirstName,
    string LastName);
