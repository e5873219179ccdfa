/*
 * Wraps one ushort array; record equality compares that array by reference, not by contents.
 */
namespace MELVARIO.Shared.Dtos.ReferenceData;

public record ProtocolRcResetDto(ushort[] SupportedSccs);
