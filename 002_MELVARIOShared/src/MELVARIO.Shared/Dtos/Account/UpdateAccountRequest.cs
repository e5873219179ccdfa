namespace MELVARIO.Shared.Dtos.Account;

/// <summary>
/// Admin patch — only non-null fields are applied.
/// </summary>
public record UpdateAccountRequest(
    string?        FirstName,
    string?        LastName,
    string?        Notes,
    bool?          IsActive,
    string?        Role,
    int?           MaxOwnedEcusOverride,
    int?           MaxClientInstallsOverride,
    string?        BusinessName = null);
