/*
 * Adds a one-byte XOR checksum to the SLIP link. The XOR of all payload bytes is appended before
 * sending. A reply is accepted only when the XOR of all but its last byte equals that last byte.
 * The returned payload is copied from SlipEncoder.SlipFrame, which holds the same decoded bytes
 * the base call just returned.
 */
namespace DiagProtocol
{
    public class UT_DLL_Slip_LS : UT_DLL_Slip
    {
        override public I_UT_DLL.DLLResult SendAndReceive(I_UT_PHY phy, Object slaveID, byte[] txPayload)
        {
            int payloadLen = txPayload.Length;
            byte[] frame = new byte[payloadLen + 1];
            Array.Copy(txPayload, 0, frame, 0, payloadLen);
            // Example: payload {01, 02, 04} gives XOR 07, so {01, 02, 04, 07} is sent.
            byte xorSum = 0;
            for (int i = 0; i < txPayload.Length; i++)
            {
                xorSum ^= txPayload[i];
            }
            frame[txPayload.Length] = xorSum;

            I_UT_DLL.DLLResult res = base.SendAndReceive(phy, slaveID, frame);
            // A failed base result, or a reply too short to hold data plus checksum, ends as
            // eInvalidResponse. The base error, such as eTimeout, is not passed on.
            if (res && res.ResponseFrame.Length > 1)
            {
                int frmLen = res.ResponseFrame.Length - 1;
                byte xorCalc = 0;
                for (int i = 0; i < frmLen; i++)
                {
                    xorCalc ^= res.ResponseFrame[i];
                }
                // The byte is widened to uint, and the comparison with the byte result behaves the
                // same.
                uint frmXOR = res.ResponseFrame[frmLen];
                if (xorCalc == frmXOR)
                {
                    byte[] slipPayload = new byte[frmLen];
                    Array.Copy(SlipEncoder.SlipFrame, 0, slipPayload, 0, frmLen);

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
            byte[] frame = new byte[payloadLen + 1];
            Array.Copy(txPayload, 0, frame, 0, payloadLen);
            byte xorSum = 0;
            for (int i = 0; i < txPayload.Length; i++)
            {
                xorSum ^= txPayload[i];
            }
            frame[txPayload.Length] = xorSum;

            I_UT_DLL.DLLResult res = await base.SendAndReceiveAsync(phy, slaveID, frame);
            if (res && res.ResponseFrame.Length > 1)
            {
                int frmLen = res.ResponseFrame.Length - 1;
                byte xorCalc = 0;
                for (int i = 0; i < frmLen; i++)
                {
                    xorCalc ^= res.ResponseFrame[i];
                }
                uint frmXOR = res.ResponseFrame[frmLen];
                if (xorCalc == frmXOR)
                {
                    byte[] slipPayload = new byte[frmLen];
                    Array.Copy(SlipEncoder.SlipFrame, 0, slipPayload, 0, frmLen);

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
