namespace MELVARIO.Shared.Dtos.Ecu;

/// <summary>
/// Request body for POST /api/v1/ecus/{ecuId}/revoke. Captures the MELVARIO Admin's reason for revoking an ECU, which is
/// persisted as an Exception Record.
/// </summary>
/// <param name="Reason">The reason the MELVARIO Admin is revoking the ECU.</param>
public record RevokeEcuRequest(string Reason);
