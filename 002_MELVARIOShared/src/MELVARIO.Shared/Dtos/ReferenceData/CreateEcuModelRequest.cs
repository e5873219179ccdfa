namespace MELVARIO.Shared.Dtos.ReferenceData;

// ================================================================
// Requests
// ================================================================
public record CreateEcuModelRequest(
    string ModelNumber,
    string BinEcuModelNumber,
    Guid EngineId,
    Guid? HarnessId,
    int BinSizeBytes,
    string YamahaSerial,
    string SccNo,
    string Discernment,
    int? ChecksumType,
    string Description,
    string? ModelNumberText = null,
    string? ModelNumberTextAddress = null,
    string? SerialNumberAddress = null,
    int? MelvarioBaseId = null
);
