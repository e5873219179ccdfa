namespace MELVARIO.Shared.Dtos.Ecu;

/// <summary>
/// Hex-encoded request body for POST /api/v1/tds/validate-audit-hmac. LicenceKeyHex is a 32-byte licence key
/// (64 hex characters); AuditBlockHex is a 512-byte audit block (1024 hex characters).
/// </summary>
public record ValidateAuditHmacRequest(string LicenceKeyHex, string AuditBlockHex);
