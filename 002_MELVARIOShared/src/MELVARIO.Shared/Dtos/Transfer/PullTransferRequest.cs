/*
 * Request keyed by licence; target account and notes are optional and default to null.
 */
using System;

namespace MELVARIO.Shared.Dtos.Transfer;

public record PullTransferRequest(Guid LicenceKey, Guid? ToAccountId = null, string? Notes = null);
