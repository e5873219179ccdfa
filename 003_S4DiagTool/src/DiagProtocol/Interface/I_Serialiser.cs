/*
 * Interface for a serialiser that handles one named property of a serialisable object.
 */
namespace DiagProtocol
{
    public interface I_Serialiser
    {
        void Process(I_Serialable theObj, string propName);
    }
}
