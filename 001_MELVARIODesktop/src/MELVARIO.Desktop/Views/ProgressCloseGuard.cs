/*
 * Lets a progress view close before commit, or afterwards only when permitted.
 */
namespace MELVARIO.Desktop.Views;

internal static class ProgressCloseGuard
{
    internal static bool MayClose(bool operationCommitted, bool closePermitted) =>
        !operationCommitted || closePermitted;
}
