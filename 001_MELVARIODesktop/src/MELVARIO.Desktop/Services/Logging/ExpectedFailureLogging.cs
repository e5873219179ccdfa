using System.IO;
using Microsoft.Extensions.Logging;

namespace MELVARIO.Desktop.Services.Logging;

/// <summary>
/// Keeps <i>expected, handled</i> runtime failures - the adapter being unplugged, a cable pull, a
/// device that does not answer in time - out of the log as exception spam. They are written as one
/// plain line rather than as an exception.
///
/// Scope is deliberately narrow: only these exception classes and their subclasses
/// (<see cref="InvalidOperationException"/>, <see cref="TimeoutException"/>,
/// <see cref="UnauthorizedAccessException"/>, <see cref="IOException"/>,
/// <see cref="OperationCanceledException"/>).
/// </summary>
internal static class ExpectedFailureLogging
{
    /// <summary>
    /// Logs <paramref name="message"/> at <paramref name="level"/>. A routine
    /// <paramref name="ex"/> is downgraded: its message - not the exception - is the payload,
    /// and no stack trace is emitted.
    /// </summary>
    public static void LogExpectedFailure(this ILogger logger, LogLevel level, Exception ex,
        string message, params object[] args)
    {
        // Returning early skips building the extended argument array when the level is off.
        if (!logger.IsEnabled(level)) return;

        if (IsRoutine(ex))
        {
            // The reason is appended as the last argument, so it fills the {Reason} placeholder
            // added after the caller's own placeholders. Only the message is kept; inner
            // exceptions and the stack trace are dropped.
            logger.Log(level, message + ": {Reason}", [.. args, ex.Message]);
            return;
        }

        // Any other exception keeps its full exception output in the log.
        logger.Log(level, ex, message, args);
    }

    /// <summary>Whether the exception is of one of the routine classes, derived types included.</summary>
    private static bool IsRoutine(Exception ex) => ex is InvalidOperationException
        or TimeoutException
        or UnauthorizedAccessException
        or IOException
        or OperationCanceledException;
}
