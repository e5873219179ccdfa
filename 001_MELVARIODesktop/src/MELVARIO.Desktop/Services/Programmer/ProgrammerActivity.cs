namespace MELVARIO.Desktop.Services.Programmer;

/// <summary>What the attached programmer's display shows alongside the ECU model.</summary>
public enum ProgrammerActivity
{
    /// <summary>
    /// Reading, Writing and Verifying are all ECU operations. Connection state lives in
    /// ProgrammerConnectionState.
    /// </summary>
    Reading,
    Writing,
    /// <summary>Comparing the written file against what the ECU stores — still an ECU operation, not connect/disconnect.</summary>
    Verifying,
}

/// <summary>
/// A programmer's connection state, for the device card.
/// </summary>
public enum ProgrammerConnectionState
{
    Disconnected,
    Connected,
}
