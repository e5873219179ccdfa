using DiagProtocol;

/// <summary>
/// I_UT_Protocol interface
///
/// A diagnostic session with the programmer: it opens the transport and reads and writes
/// blocks at virtual addresses through the DLL and service layers. It sits in the global
/// namespace, where the layers' <c>using static I_UT_Protocol.OpResult;</c> finds it.
/// </summary>
public interface I_UT_Protocol
{
    bool Open(object openDetail);
    bool IsOpen();
    void Close();
    bool PortClosed();
    string ConnectionSpeed();
    string ComPortName();

    OpResult ReadData(object bus_addr, uint vaddr, uint length, byte[] rxData, int offset = 0);
    OpResult WriteData(object bus_addr, uint vaddr, uint length, byte[] wrData, int offset = 0);

    int ReadAttempt { get; set; }
    int ReadTimeout { get; set; }
    int ReadFailed { get; set; }
    int WriteAttempt { get; set; }
    int WriteTimeout { get; set; }
    int WriteFailed { get; set; }
    long GetLastReadDuration();

    /// <summary>
    /// The outcome of one operation, layer by layer. It is a success only when every layer
    /// reports OK; the DLL and service errors start as failures until a layer answers.
    /// </summary>
    public class OpResult
    {
        public enum DLL_ErrorType
        {
            eOK = 0,
            eUnknownError,
            eTimeout,
            eChecksumFailure,
            eAddrMismatch,
            eInvalidResponse,
            eSequenceFailure,
            eTxFailure
        }

        public enum Protocol_ErrorType
        {
            eOK = 0,
            eServiceFailure,
            eLayerMissing
        }

        public enum Phy_ErrorType
        {
            eOK = 0,
            eClosed
        }

        public DLL_ErrorType DLL_Error { get; set; } = DLL_ErrorType.eUnknownError;
        public int Service_Error { get; set; } = -1;
        public Protocol_ErrorType Protocol_Error { get; set; } = Protocol_ErrorType.eOK;
        public Phy_ErrorType Phy_Error { get; set; } = Phy_ErrorType.eOK;

        public bool Res
        {
            get => DLL_Error == DLL_ErrorType.eOK && Service_Error == 0
                && Protocol_Error == Protocol_ErrorType.eOK && Phy_Error == Phy_ErrorType.eOK;
        }

        public static implicit operator bool(OpResult obj) => obj.Res;

        public override string ToString() =>
            $"DLL {DLL_Error}, service {Service_Error}, protocol {Protocol_Error}, phy {Phy_Error}";
    }
}

namespace UT_Protocol
{
    /// <summary>The operation result under the name the DLL layers qualify it with.</summary>
    public class OpResult : I_UT_Protocol.OpResult { }
}
