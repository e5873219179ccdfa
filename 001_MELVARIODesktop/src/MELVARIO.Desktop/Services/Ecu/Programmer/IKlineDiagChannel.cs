namespace MELVARIO.Desktop.Services.Ecu.Programmer;

/// <summary>
/// Raw K-line diagnostic I/O, one byte at a time.
/// </summary>
internal interface IKlineDiagChannel
{
    /// <summary>Diagnostic commentary, surfaced to the session's own logger.</summary>
    event Action<string>? Log;

    /// <summary>
    /// Open before exchanging bytes. A null from ExchangeAsync means a timeout, not a zero byte.
    /// </summary>
    Task OpenAsync(CancellationToken ct);

    /// <summary>
    /// Sends one transmit byte and returns the line's response.
    /// Null when no response arrives within the read timeout.
    /// </summary>
    Task<byte?> ExchangeAsync(byte tx, CancellationToken ct);

    Task CloseAsync(CancellationToken ct);
}
