/*
 * Adapts the SerialComms base class to the I_UT_PHY transport by passing each member on to the
 * matching SerialPort_* call. The async members only run the blocking calls on a thread-pool task.
 */
using System.Threading.Tasks;

namespace DiagProtocol
{
    /// <summary>
    /// UT_PHY_SerialPort class
    ///
    /// The serial port as the programmer's byte transport: <see cref="SerialComms"/> under the
    /// I_UT_PHY members.
    /// </summary>
    public class UT_PHY_SerialPort : SerialComms, I_UT_PHY
    {
        /// <summary>
        /// Setting the rate goes through SetBaudRate, not straight to the field.
        /// </summary>
        public int BaudRate { get => baudRate; set => SetBaudRate(value); }

        public bool AsyncSupported { get => true; }

        public bool Open(object openDetail) => SerialPort_OpenPort((string)openDetail);
        public void Close() => SerialPort_ClosePort();
        /// <summary>
        /// Open means not closed, so both answers come from the same PortClosed check.
        /// </summary>
        public bool IsOpen() => !PortClosed();
        public string ConnectionSpeed() => GetBaudRate();
        public string ComPortName() => GetCommPort();
        public void Flush() => SerialPort_FlushRxQ();

        public bool Send(byte[] txData, int length)
        {
            if (PortClosed()) return false;
            return SerialPort_Write(txData, length);
        }

        public bool Recv(byte[] rxData, int length) => SerialPort_ReadWithTimeout(rxData, length);
        /// <summary>
        /// Each task holds a pool thread for the whole blocking send or receive, so AsyncSupported
        /// being true does not mean non-blocking I/O.
        /// </summary>
        public Task<bool> SendAsync(byte[] txData, int length) => Task.Run(() => Send(txData, length));
        public Task<bool> RecvAsync(byte[] rxData, int length) => Task.Run(() => Recv(rxData, length));

        public void SetTimeout(int readInterval, int readTotalMult, int readTotalConst, int writeTotalMult, int writeTotalConst) =>
            SerialPort_SetCommsTimeout(readInterval, readTotalMult, readTotalConst, writeTotalMult, writeTotalConst);
    }
}
