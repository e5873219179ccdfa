/*
 * Response returning an AcknowledgementId Guid, matching the name and type of
 * RouteTransferRequest's optional field.
 */
using System;

namespace MELVARIO.Shared.Dtos.Transfer;

public record TransferAckResponse(Guid AcknowledgementId);
