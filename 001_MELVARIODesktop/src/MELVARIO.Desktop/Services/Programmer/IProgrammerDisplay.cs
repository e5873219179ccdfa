namespace MELVARIO.Desktop.Services.Programmer;

/// <summary>
/// Shows activity on the attached programmer's display while an operation runs.
/// </summary>
public interface IProgrammerDisplay
{
    /// <summary>
    /// Claims the programmer's display for one ECU operation. Dispose when the operation completes.
    /// </summary>
    IDisposable Show(ProgrammerActivity activity);

    /// <summary>
    /// The line the display rests on between commands — what the operator is working on.
    /// </summary>
    void SetRestingEcuModel(string displayModelNumber);

    /// <summary>
    /// The programmer's permission to drive its display vanished.
    /// </summary>
    void NotifyDisplayLost();
}
