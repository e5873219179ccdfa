/*
 * Request naming a recipient by email; LicenceKey is nullable but has no default, so callers must
 * still pass it, even as null.
 */
using System;

namespace MELVARIO.Shared.Dtos.Transfer;

public record PushTransferRequest(
    Guid? LicenceKey,
    string RecipientEmail,
    string? Notes = null,
    Guid? PublicId = null
);
