/*
 * Says whether an ECU comes from real hardware or simulation.
 */
namespace MELVARIO.Desktop.Services.Ecu;

public enum EcuSource
{
    Hardware,
    Simulated,
}
