/*
 * Immutable record pairing an operation name with an optional programmer device ID and licence
 * key.
 */
namespace MELVARIO.Desktop.Services.Ecu;

public sealed record ActiveEcuOperation(string Operation, Guid? ProgrammerDeviceId, Guid? LicenceKey);
