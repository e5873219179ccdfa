using System.Threading.Tasks;

namespace DiagProtocol
{
    /// <summary>
    /// I_UT_PHY interface
    ///
    /// The byte transport under the DLL layers (a serial port). Recv blocks until exactly
    /// the requested count has arrived, or returns false on timeout.
    /// </summary>
    public interface I_UT_PHY
    {
        bool Open(object openDetail);
        void Close();
        bool IsOpen();
        bool PortClosed();
        string ConnectionSpeed();
        string ComPortName();

        bool AsyncSupported { get; }

        void Flush();
        bool Send(byte[] txData, int length);
        bool Recv(byte[] rxData, int length);
        Task<bool> SendAsync(byte[] txData, int length);
        Task<bool> RecvAsync(byte[] rxData, int length);
    }
}
