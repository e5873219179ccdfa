/*
 * Reports whether an audit HMAC validated, plus an optional classification string.
 */
using System.ComponentModel.DataAnnotations;

namespace MELVARIO.Shared.Dtos.Ecu;

public record ValidateAuditHmacResponse(
    bool Valid,
    string? Classification
);
