/*
 * Immutable flash outcome holding a checksum and a voltage in millivolts, either of which may be
 * null.
 */
namespace MELVARIO.Desktop.Services.Ecu;

public sealed record FlashResult(string? PostEmbedChecksum, int? VoltageMillivolts);
