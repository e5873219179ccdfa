/*
 * Names the four possible outcomes of an ECU identity check.
 */
namespace MELVARIO.Desktop.Services.Ecu;

public enum EcuIdentityVerdict
{
    NoWorkingEcu,
    Match,
    Mismatch,
    Unavailable,
}
