namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// The connected programmer does not run the firmware this build of MELVARIO
/// requires.
/// </summary>
public sealed class FirmwareUpdateRequiredException : Exception
{
    public string? ProgrammerVersion { get; }
    public string? RequiredVersion { get; }

    /// <summary>
    /// Either version may be null: the message then says "(unknown)", while the property itself
    /// stays null.
    /// </summary>
    public FirmwareUpdateRequiredException(string? programmerVersion, string? requiredVersion)
        : base($"The programmer runs firmware {programmerVersion ?? "(unknown)"}; this build of MELVARIO requires {requiredVersion ?? "(unknown)"}.")
    {
        ProgrammerVersion = programmerVersion;
        RequiredVersion = requiredVersion;
    }
}
