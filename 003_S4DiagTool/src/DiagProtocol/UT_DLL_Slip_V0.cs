/*
 * Protects SLIP frames with a four-byte CRC32.crc32 trailer. The trailer is appended to outgoing
 * payloads via BitConverter, in host byte order. On replies it is checked and stripped, returning
 * only the bytes before it. Base failures, replies too short and CRC mismatches each map to their
 * own error code.
 */
using UT_Protocol;
using static I_UT_Protocol.OpResult;

namespace DiagProtocol
{
    public class UT_DLL_Slip_V0 : UT_DLL_Slip
    {
        override public I_UT_DLL.DLLResult SendAndReceive(I_UT_PHY phy, Object slaveID, byte[] txPayload)
        {
            int payloadLen = txPayload.Length;
            byte[] frame = new byte[payloadLen + 4];
            Array.Copy(txPayload, 0, frame, 0, payloadLen);
            // The CRC covers only the first payloadLen bytes, i.e. the payload itself, before the
            // trailer slot is filled.
            Array.Copy(BitConverter.GetBytes(CRC32.crc32(frame, (uint)payloadLen)), 0, frame, payloadLen, 4);
            I_UT_DLL.DLLResult res = base.SendAndReceive(phy, slaveID, frame);
            // Any base failure, or a reply of four bytes or fewer, gives eInvalidResponse.
            if (res && res.ResponseFrame.Length > 4)
            {
                int slipFrameLength = res.ResponseFrame.Length - 4;
                // Computed over SlipEncoder.SlipFrame, which holds the same decoded bytes as
                // ResponseFrame. Example: a 10-byte reply has 6 data bytes and a CRC in bytes 6 to
                // 9.
                uint slipFrameCrcCalc = CRC32.crc32(SlipEncoder.SlipFrame, (uint)slipFrameLength);
                uint slipFrameCrc = BitConverter.ToUInt32(res.ResponseFrame, slipFrameLength);
                if (slipFrameCrcCalc == slipFrameCrc)
                {
                    byte[] slipPayload = new byte[slipFrameLength];
                    Array.Copy(SlipEncoder.SlipFrame, 0, slipPayload, 0, slipFrameLength);

                    return new I_UT_DLL.DLLResult { ResponseFrame = slipPayload, DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eOK };
                }
                else
                {
                    return new I_UT_DLL.DLLResult { DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eChecksumFailure };
                }
            }
            return new I_UT_DLL.DLLResult { DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eInvalidResponse };
        }

        /// <summary>
        /// Same framing and check as SendAndReceive, awaiting the base asynchronous exchange.
        /// </summary>
        override public async Task<I_UT_DLL.DLLResult> SendAndReceiveAsync(I_UT_PHY phy, Object slaveID, byte[] txPayload)
        {
            int payloadLen = txPayload.Length;
            byte[] frame = new byte[payloadLen + 4];
            Array.Copy(txPayload, 0, frame, 0, payloadLen);
            Array.Copy(BitConverter.GetBytes(CRC32.crc32(frame, (uint)payloadLen)), 0, frame, payloadLen, 4);
            I_UT_DLL.DLLResult res = await base.SendAndReceiveAsync(phy, slaveID, frame);
            if (res && res.ResponseFrame.Length > 4)
            {
                int slipFrameLength = res.ResponseFrame.Length - 4;
                uint slipFrameCrcCalc = CRC32.crc32(SlipEncoder.SlipFrame, (uint)slipFrameLength);
                uint slipFrameCrc = BitConverter.ToUInt32(res.ResponseFrame, slipFrameLength);
                if (slipFrameCrcCalc == slipFrameCrc)
                {
                    byte[] slipPayload = new byte[slipFrameLength];
                    Array.Copy(SlipEncoder.SlipFrame, 0, slipPayload, 0, slipFrameLength);

                    return new I_UT_DLL.DLLResult { ResponseFrame = slipPayload, DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eOK };
                }
                else
                {
                    return new I_UT_DLL.DLLResult { DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eChecksumFailure };
                }
            }
            return new I_UT_DLL.DLLResult { DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eInvalidResponse };
        }

    }
}
