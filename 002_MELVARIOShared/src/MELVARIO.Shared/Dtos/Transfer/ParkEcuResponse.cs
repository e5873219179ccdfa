/*
 * Immutable response record whose only value is the Guid of the transfer.
 */
using System;

namespace MELVARIO.Shared.Dtos.Transfer;

public record ParkEcuResponse(Guid TransferId);
