namespace MELVARIO.Shared.Dtos.Account;

/// <summary>
/// Request body for setting or clearing a dealer's ownership cap. Null <paramref name="Cap"/>
/// removes the cap (unlimited quota).
/// </summary>
public record SetOwnershipCapRequest(int? Cap, string? Reason = null);

/// <summary>
/// Request body for setting or clearing a dealer's per-client install cap. Null clears the cap.
/// </summary>
public record SetClientInstallCapRequest(int? Cap, string? Reason = null);
