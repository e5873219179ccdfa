/*
 * Wraps each SLIP payload in a header of four fixed header bytes, a byte fixed at 1 and a one-byte
 * sequence number, then the payload and a CRC32.crc32 value over all of those. A reply is accepted
 * only if its CRC matches, it starts with the same four bytes and the fixed 1, and it echoes the
 * sequence number of this request. A sequence mismatch is counted in BLE_Seq_Num_Error. Sequence
 * state belongs to each instance. Unlike the LS and V0 variants, a failed base result is returned
 * unchanged.
 */
using UT_Protocol;
using static I_UT_Protocol.OpResult;

namespace DiagProtocol
{
    public class UT_DLL_Slip_V1 : UT_DLL_Slip
    {
        /// <summary>
        /// Sent first in every request and expected at indices 0 to 3 of every reply.
        /// </summary>
        byte[] BLE_SLIP_HDR_MAGIC = new byte[] { 202, 254, 176, 186 };
        /// <summary>
        /// Incremented before every send, so the first frame carries 1. Being a byte, it wraps from
        /// 255 to 0 in an unchecked context.
        /// </summary>
        byte BLE_Seq_Num = 0;
        /// <summary>
        /// Counts rejected replies whose sequence byte differs from the one just sent; the shown
        /// code never resets it.
        /// </summary>
        int BLE_Seq_Num_Error = 0;

        override public I_UT_DLL.DLLResult SendAndReceive(I_UT_PHY phy, Object slaveID, byte[] txPayload)
        {
            int payloadLen = txPayload.Length;
            BLE_Seq_Num++;
            // Payload plus 4 header bytes, 4 CRC bytes, the fixed byte and the sequence byte.
            // Example: a 3-byte payload gives 13 bytes: header at 0 to 3, 1 at 4, sequence at 5,
            // payload at 6 to 8 and CRC at 9 to 12.
            byte[] frame = new byte[payloadLen + 4 + 4 + 1 + 1];
            int framePosi = 0;
            Array.Copy(BLE_SLIP_HDR_MAGIC, 0, frame, framePosi, 4); framePosi += 4;
            frame[framePosi] = 1; framePosi++;
            frame[framePosi] = BLE_Seq_Num; framePosi++;
            Array.Copy(txPayload, 0, frame, framePosi, payloadLen); framePosi += payloadLen;
            // The CRC covers everything written so far: header bytes, fixed byte, sequence and
            // payload.
            Array.Copy(BitConverter.GetBytes(CRC32.crc32(frame, (uint)framePosi)), 0, frame, framePosi, 4); framePosi += 4;
            I_UT_DLL.DLLResult res = base.SendAndReceive(phy, slaveID, frame);
            if (res)
            {
                // The reply must be longer than its CRC; otherwise the result is eInvalidResponse.
                if (res.ResponseFrame.Length > 4)
                {
                    // Reads length and data from SlipEncoder directly, and these match
                    // ResponseFrame after a successful base call.
                    int slipFrameLength = SlipEncoder.SlipFrameLength - 4;
                    uint slipFrameCrcCalc = CRC32.crc32(SlipEncoder.SlipFrame, (uint)slipFrameLength);
                    // The received CRC is read from the last four decoded bytes in host byte
                    // order.
                    uint slipFrameCrc = BitConverter.ToUInt32(SlipEncoder.SlipFrame, slipFrameLength);
                    if (slipFrameCrcCalc == slipFrameCrc)
                    {
                        framePosi = 0;
                        if ((SlipEncoder.SlipFrame[framePosi] != BLE_SLIP_HDR_MAGIC[0]) || (SlipEncoder.SlipFrame[framePosi + 1] != BLE_SLIP_HDR_MAGIC[1]) ||
                            (SlipEncoder.SlipFrame[framePosi + 2] != BLE_SLIP_HDR_MAGIC[2]) || (SlipEncoder.SlipFrame[framePosi + 3] != BLE_SLIP_HDR_MAGIC[3]))
                        {
                            return new I_UT_DLL.DLLResult { DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eInvalidResponse };
                        }
                        // framePosi and slipFrameLength move together, so after the header
                        // slipFrameLength is the payload length. Example: a 13-byte reply leaves
                        // 9, then 5, 4 and 3 bytes, and the payload is copied from index 6.
                        framePosi += 4; slipFrameLength -= 4;

                        if (SlipEncoder.SlipFrame[framePosi] != 1)
                        {
                            return new I_UT_DLL.DLLResult { DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eInvalidResponse };
                        }
                        framePosi += 1; slipFrameLength -= 1;

                        // A reply to an earlier request carries an older number and is rejected
                        // here.
                        uint seqNumReceived = SlipEncoder.SlipFrame[framePosi];
                        if (BLE_Seq_Num != seqNumReceived)
                        {
                            BLE_Seq_Num_Error++;
                            return new I_UT_DLL.DLLResult { DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eInvalidResponse };
                        }
                        framePosi += 1; slipFrameLength -= 1;
                        byte[] slipPayload = new byte[slipFrameLength];
                        Array.Copy(SlipEncoder.SlipFrame, framePosi, slipPayload, 0, slipFrameLength);

                        return new I_UT_DLL.DLLResult { ResponseFrame = slipPayload, DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eOK };
                    }
                    else
                    {
                        return new I_UT_DLL.DLLResult { DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eChecksumFailure };
                    }
                }
                return new I_UT_DLL.DLLResult { DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eInvalidResponse };
            }
            // Base errors such as eTimeout reach the caller unchanged.
            return res;
        }



        /// <summary>
        /// Same framing and checks as SendAndReceive, awaiting the base asynchronous exchange.
        /// </summary>
        override public async Task<I_UT_DLL.DLLResult> SendAndReceiveAsync(I_UT_PHY phy, Object slaveID, byte[] txPayload)
        {
            int payloadLen = txPayload.Length;
            BLE_Seq_Num++;
            byte[] frame = new byte[payloadLen + 4 + 4 + 1 + 1];
            int framePosi = 0;
            Array.Copy(BLE_SLIP_HDR_MAGIC, 0, frame, framePosi, 4); framePosi += 4;
            frame[framePosi] = 1; framePosi++;
            frame[framePosi] = BLE_Seq_Num; framePosi++;
            Array.Copy(txPayload, 0, frame, framePosi, payloadLen); framePosi += payloadLen;
            Array.Copy(BitConverter.GetBytes(CRC32.crc32(frame, (uint)framePosi)), 0, frame, framePosi, 4); framePosi += 4;
            I_UT_DLL.DLLResult res = await base.SendAndReceiveAsync(phy, slaveID, frame);
            if (res)
            {
                if (res.ResponseFrame.Length > 4)
                {
                    int slipFrameLength = SlipEncoder.SlipFrameLength - 4;
                    uint slipFrameCrcCalc = CRC32.crc32(SlipEncoder.SlipFrame, (uint)slipFrameLength);
                    uint slipFrameCrc = BitConverter.ToUInt32(SlipEncoder.SlipFrame, slipFrameLength);
                    if (slipFrameCrcCalc == slipFrameCrc)
                    {
                        framePosi = 0;
                        if ((SlipEncoder.SlipFrame[framePosi] != BLE_SLIP_HDR_MAGIC[0]) || (SlipEncoder.SlipFrame[framePosi + 1] != BLE_SLIP_HDR_MAGIC[1]) ||
                            (SlipEncoder.SlipFrame[framePosi + 2] != BLE_SLIP_HDR_MAGIC[2]) || (SlipEncoder.SlipFrame[framePosi + 3] != BLE_SLIP_HDR_MAGIC[3]))
                        {
                            return new I_UT_DLL.DLLResult { DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eInvalidResponse };
                        }
                        framePosi += 4; slipFrameLength -= 4;

                        if (SlipEncoder.SlipFrame[framePosi] != 1)
                        {
                            return new I_UT_DLL.DLLResult { DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eInvalidResponse };
                        }
                        framePosi += 1; slipFrameLength -= 1;

                        uint seqNumReceived = SlipEncoder.SlipFrame[framePosi];
                        if(BLE_Seq_Num != seqNumReceived)
                        {
                            BLE_Seq_Num_Error++;
                            return new I_UT_DLL.DLLResult { DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eInvalidResponse };
                        }
                        framePosi += 1; slipFrameLength -= 1;
                        byte[] slipPayload = new byte[slipFrameLength];
                        Array.Copy(SlipEncoder.SlipFrame, framePosi, slipPayload, 0, slipFrameLength);

                        return new I_UT_DLL.DLLResult { ResponseFrame = slipPayload, DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eOK };
                    }
                    else
                    {
                        return new I_UT_DLL.DLLResult { DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eChecksumFailure };
                    }
                }
                return new I_UT_DLL.DLLResult { DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eInvalidResponse };
            }
            return res;
        }
    }
}
