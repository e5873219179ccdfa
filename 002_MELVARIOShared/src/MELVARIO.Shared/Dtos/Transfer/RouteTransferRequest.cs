/*
 * Request whose single field, an acknowledgement Guid, may be omitted and is then null.
 */
using System;

namespace MELVARIO.Shared.Dtos.Transfer;

public record RouteTransferRequest(Guid? AcknowledgementId = null);
