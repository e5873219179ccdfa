/*
 * Response pairing the transfer's Guid with its status, given as a free-form string.
 */
using System;

namespace MELVARIO.Shared.Dtos.Transfer;

public record PullTransferResponse(Guid TransferId, string Status);
