/*
 * Classifies a voltage into one of three bands.
 */
namespace MELVARIO.Desktop.Services.Ecu;

public enum VoltageBand
{
    Ok,
    Low,
    OutOfRange,
}
