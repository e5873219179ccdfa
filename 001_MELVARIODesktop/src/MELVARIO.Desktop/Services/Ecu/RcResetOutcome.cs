/*
 * Builds RcResetOutcome values with fixed operator wording. Success and NotSupported include the
 * SCC as formatted by EcuIdentityNotation, while CommsError carries the caller's message.
 */
using MELVARIO.Shared.Ecu;

namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>The result of an RC reset and the line the operator is shown.</summary>
public sealed record RcResetOutcome(RcResetResult Result, string Message)
{
    /// <summary>
    /// Only Success counts. NotSupported and CommsError both read as false.
    /// </summary>
    public bool IsSuccess => Result == RcResetResult.Success;

    public static RcResetOutcome Success(ushort scc) =>
        new(RcResetResult.Success, $"The remote-control reset was accepted by the ECU (SCC {EcuIdentityNotation.Format(scc)}).");

    public static RcResetOutcome NotSupported(ushort scc) =>
        new(RcResetResult.NotSupported, $"Remote-control reset is not supported for this ECU (SCC {EcuIdentityNotation.Format(scc)}).");

    public static RcResetOutcome CommsError(string message) =>
        new(RcResetResult.CommsError, $"The remote-control reset could not be completed: {message}");
}
