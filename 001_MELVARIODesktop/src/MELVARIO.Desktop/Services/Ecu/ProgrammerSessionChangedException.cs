namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Thrown when the programmer connection changed during an operation, so it is not repeated
/// on a connection that may lead to another ECU.
/// </summary>
public sealed class ProgrammerSessionChangedException : Exception
{
    public ProgrammerSessionChangedException(string message)
        : base(message)
    {
    }
}
