/*
 * Names the steps of ECU detection and its overall detection states.
 */
namespace MELVARIO.Desktop.Services.Ecu;

public enum EcuDetectionPhase
{
    Starting,
    Identifying,
    Reading,
    Resolving,
}

public enum EcuDetectionState
{
    Idle,
    Detecting,
    KnownEcu,
    NewUnit,
    UnknownEcu,
    Error,
}
