/*
 * Immutable record pairing a required Serial with optional Discernment, Scc and PartNumber values.
 */
namespace MELVARIO.Domain.Interfaces;

public sealed record EcuIdentInfo(
    string Serial,
    byte? Discernment,
    ushort? Scc,
    string? PartNumber = null);
