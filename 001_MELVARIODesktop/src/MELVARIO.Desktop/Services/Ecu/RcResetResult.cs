/*
 * The five possible outcomes of an RC reset attempt.
 */
namespace MELVARIO.Desktop.Services.Ecu;

public enum RcResetResult
{
    Success,
    EcuRejected,
    CommsError,
    NotSupported,
    Unavailable,
}
