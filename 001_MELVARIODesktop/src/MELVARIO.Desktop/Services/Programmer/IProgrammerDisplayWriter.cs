namespace MELVARIO.Desktop.Services.Programmer;

/// <summary>
/// Writes the programmer's display text while an activity is running.
/// </summary>
public interface IProgrammerDisplayWriter
{
    /// <summary>Line 3 of the display. False when the text could not be written.</summary>
    bool TryWriteLine3(string text);

    /// <summary>Line 4, the status line: context, progress, outcome. False when the text could not be written.</summary>
    bool TryWriteLine4(string text);
}
