/*
 * Moves fixed-layout blocks between host and device. ProgrammerComms pairs each object's address
 * with the shared Protocol and BusAddr, and UComms wraps those calls behind an open-connection
 * check and adds a raw serial send. Assigning a new Protocol redirects every caller at once.
 */
using DiagProtocol;

namespace MELVARIO.Desktop.Services.Ecu.Programmer
{
    internal static class ProgrammerComms
    {
        public const uint BlockSizeMax = 2048;

        /// <summary>
        /// Mutable and static, so every caller in the process shares it. Each call reads it again,
        /// so a reassignment takes effect on the next call.
        /// </summary>
        public static I_UT_Protocol Protocol = new UT_Default();
        public static uint BusAddr = 1;

        public static bool WriteBlock(VA_Object obj)
        {
            byte[] buff = obj.Block;

            return Protocol.WriteData(BusAddr, obj.VA, (uint)buff.Length, buff).Res;
        }

        public static bool ReadBlock(VA_Object obj)
        {
            // The object sizes its own read buffer. On a failed read ProcessReadBuffer is skipped,
            // so the object keeps its previous field values.
            byte[] buff = obj.AllocReadBuffer();
            var err = Protocol.ReadData(BusAddr, obj.VA, (uint)buff.Length, buff);
            if (err.Res)
            {
                obj.ProcessReadBuffer(buff);
            }

            return err.Res;
        }


    }

    // Lightweight comms API mirroring the C++ UComms interface.
    internal class UComms
    {
        public static bool WriteBlock(DiagProtocol.VA_Object obj)
        {
            if (!ProgrammerComms.Protocol.IsOpen())
                return false;

            return ProgrammerComms.WriteBlock(obj);
        }

        public static bool ReadBlock(DiagProtocol.VA_Object obj)
        {
            if (!ProgrammerComms.Protocol.IsOpen())
                return false;

            return ProgrammerComms.ReadBlock(obj);
        }

        public static bool SendRawData(byte[] data, int length)
        {
            if (!ProgrammerComms.Protocol.IsOpen())
                return false;

            // Raw sends need the serial-port physical layer. Any other protocol or physical layer
            // returns false without sending anything.
            if (ProgrammerComms.Protocol is UT_Protocol_Basic basic)
            {
                if (basic.phy is UT_PHY_SerialPort sp)
                {
                    return sp.Send(data, length);
                }
            }

            return false;
        }

        public static bool IsOpen() => ProgrammerComms.Protocol.IsOpen();
    }
}
