namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Thrown when a flash operation is attempted while the programmer reports
/// Bluetooth as active. The flash must not proceed in this state.
/// </summary>
public sealed class BluetoothActiveException : Exception
{
    /// <summary>
    /// There is no inner-exception or custom-message overload, so callers always get this fixed
    /// user-facing text.
    /// </summary>
    public BluetoothActiveException()
        : base("Cannot flash ECU while Bluetooth is active on the programmer. Turn off Bluetooth and try again.")
    {
    }
}
