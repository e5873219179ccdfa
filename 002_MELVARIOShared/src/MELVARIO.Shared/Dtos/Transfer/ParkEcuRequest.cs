/*
 * Immutable request record carrying a licence key plus optional notes that default to null.
 */
using System;

namespace MELVARIO.Shared.Dtos.Transfer;

public record ParkEcuRequest(Guid LicenceKey, string? Notes = null);
