/*
 * Response returning the transfer Guid, its status string and the recipient's account Guid.
 */
using System;

namespace MELVARIO.Shared.Dtos.Transfer;

public record PushTransferResponse(Guid TransferId, string Status, Guid RecipientAccountId);
