/*
 * An exception carrying only a message, with nothing added beyond Exception.
 */
namespace MELVARIO.Desktop.Services;

public sealed class FlashServiceException : Exception
{
    public FlashServiceException(string message) : base(message) { }
}
