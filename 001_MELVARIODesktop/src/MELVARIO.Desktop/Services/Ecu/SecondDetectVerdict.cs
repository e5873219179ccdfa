/*
 * The three possible outcomes when an ECU is detected again.
 */
namespace MELVARIO.Desktop.Services.Ecu;

public enum SecondDetectVerdict
{
    Same,
    Changed,
    Unreadable,
}
