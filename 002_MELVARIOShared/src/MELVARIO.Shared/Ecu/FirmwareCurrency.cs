namespace MELVARIO.Shared.Ecu;

/// <summary>
/// Where an ECU's firmware sits against the current firmware.
/// </summary>
public enum FirmwareCurrency
{
    /// <summary>Not evaluable.</summary>
    Unknown = 0,

    /// <summary>The ECU already runs the current firmware.</summary>
    Current = 1,

    /// <summary>The ECU is not on the current firmware.</summary>
    Behind = 2,

    /// <summary>The target firmware is older than one the ECU already had —
    /// flashing to it is a downgrade.</summary>
    RollbackPending = 3,
}
