namespace MELVARIO.Shared.Dtos.Device;

/// <summary>
/// FirmwareCurrent and FirmwareUpdateRequired are optional trailing parameters, so positional
/// constructions that omit them still compile and leave both null.
/// </summary>
public record AdminDeviceDto(
    Guid ProgrammerDeviceId,
    string CpuSerial,
    Guid? AssignedToAccountId,
    string? AssignedToName,
    string? AssignedToEmail,
    string? FirmwareVersion,
    bool IsActive,
    DateTimeOffset? RegisteredAt,
    DateTimeOffset? LastSeenAt,
    /// <summary>True when registered version ≥ admin expected version for this programmer type (Shoehorn/Filano/Gateway).</summary>
    bool? FirmwareCurrent = null,
    /// <summary>True when registered version &lt; expected (firmware update required).</summary>
    bool? FirmwareUpdateRequired = null
);

/// <summary>
/// TotalCount is carried apart from Items, so it need not equal Items.Count.
/// </summary>
public record AdminDevicePageResponse(
    List<AdminDeviceDto> Items,
    int TotalCount,
    int Page,
    int PageSize
);
