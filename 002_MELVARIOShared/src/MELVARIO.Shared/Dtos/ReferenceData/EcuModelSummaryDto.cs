namespace MELVARIO.Shared.Dtos.ReferenceData;

/// <summary>Lightweight summary projection for ECU model list endpoints.</summary>
public record EcuModelSummaryDto(
    Guid EcuModelId,
    string ModelNumber,
    string BinEcuModelNumber,
    int BinSizeBytes,
    bool IsActive,
    string? EngineName = null,
    string? HarnessName = null,
    Guid? ProtocolId = null,
    int? MelvarioBaseId = null);
