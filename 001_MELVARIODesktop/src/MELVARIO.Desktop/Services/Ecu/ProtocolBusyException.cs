namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Thrown when the programmer is in use by another operation and did not come free in time.
/// </summary>
public sealed class ProtocolBusyException : Exception
{
    public ProtocolBusyException(string message)
        : base(message)
    {
    }
}
