namespace MELVARIO.Shared.Dtos.Submission;

/// <summary>
/// Admin request to create a new EcuModel and optionally a TuneVariant.
/// </summary>
public record ResolveUnknownEcuModelRequest(
    string ModelNumber,
    string? BinEcuModelNumber,
    Guid EngineId,
    Guid? HarnessId,
    int BinSizeBytes,
    string? YamahaSerial,
    string? SccNo,
    string? Discernment,
    int? ChecksumType,
    string? ModelDescription,
    string? AdminNotes,
    int? MelvarioBaseId = null);
