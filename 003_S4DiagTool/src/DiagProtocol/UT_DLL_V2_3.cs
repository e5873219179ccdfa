/*
 * Works like the 6-byte-header link, with a 7-byte header that adds a sequence byte at index 2.
 * The header sum covers the first five bytes and sits at offset 5. A reply must echo the sequence
 * just sent, or the call returns eSequenceFailure. The sequence counter belongs to each instance,
 * starts at 0, and advances on every call, whatever the outcome.
 */
using System.Diagnostics;
using System.Text;
using UT_Protocol;
using static I_UT_Protocol.OpResult;

namespace DiagProtocol
{
    public class UT_DLL_V2_3 : I_UT_DLL
    {
        public int LastTransactionPeriod { get; set; }

        /// <summary>
        /// Next sequence number to send; being a byte, it wraps from 255 to 0.
        /// </summary>
        byte txSequence;
        /// <summary>
        /// The number placed in the frame just sent, kept so the reply can be checked against it.
        /// </summary>
        byte txSequencePrev;

        public I_UT_DLL.DLLResult SendAndReceive(I_UT_PHY phy, Object _slaveID, byte[] txPayload)
        {
            Stopwatch sw = Stopwatch.StartNew();
            //Create Frame
            ushort txLen = (ushort)txPayload.Length;
            // 7 header + 2 footer
            byte[] txFrame = new byte[txLen + 7 + 2];

            // Payloads longer than the 16-bit length field can express are rejected before
            // anything is sent.
            if (txPayload.Length > 0xFFFF)
            {
                return new I_UT_DLL.DLLResult { DLL_Error = DLL_ErrorType.eUnknownError};
            }

            UInt16 fSum = 0;
            UInt16 pSum = 0;
            int tFrP = 0;
            // _slaveID must be a boxed uint; unboxing any other type throws InvalidCastException.
            byte slaveID = (byte)(uint)_slaveID;
            byte txSide = 0;
            txFrame[tFrP++] = slaveID;
            txFrame[tFrP++] = txSide;
            txSequencePrev = txSequence;
            // Example: with txSequence 7, the frame carries 7, txSequencePrev becomes 7 and
            // txSequence becomes 8. A retry after a failure therefore uses a new number.
            txFrame[tFrP++] = txSequence++;
            Array.Copy(EndianBitConverter.GetBytes(txLen, false), 0, txFrame, tFrP, 2);
            tFrP += 2;
            // calc checksum
            for (int i = 0; i < 5; i++)
            {
                // The header sum covers the slave ID, side byte, sequence and both length bytes,
                // i.e. five bytes.
                fSum += txFrame[i];
            }
            Array.Copy(EndianBitConverter.GetBytes(fSum, false), 0, txFrame, tFrP, 2);
            tFrP += 2;

            Array.Copy(txPayload, 0, txFrame, tFrP, txLen);
            tFrP += txLen;
            // calc checksum for payload
            for (int i = 0; i < tFrP; i++)
            {
                pSum += txFrame[i];
            }
            Array.Copy(EndianBitConverter.GetBytes(pSum, false), 0, txFrame, tFrP, 2);
            tFrP += 2;

            // Flushing first keeps leftover input from being read as this reply's header.
            phy.Flush();
            phy.Send(txFrame, txFrame.Length);

            //Read header
            byte[] rxFrameHeader = new byte[7];
            if (phy.Recv(rxFrameHeader, 7))
            {

                UInt16 hSum = 0;
                for (int i = 0; i < 5; i++)
                {
                    hSum += rxFrameHeader[i];
                }
                fSum = EndianBitConverter.ToUInt16(rxFrameHeader, 5, false);
                if (fSum != hSum)
                {
                    return new I_UT_DLL.DLLResult { DLL_Error = DLL_ErrorType.eChecksumFailure};
                }
            }
            else
            {
                return new I_UT_DLL.DLLResult { DLL_Error = DLL_ErrorType.eTimeout};
            }
            byte rxSide = rxFrameHeader[1];

            // A reply whose second byte differs from the requested slave ID gives eAddrMismatch.
            if (slaveID != rxSide)
            {
                return new I_UT_DLL.DLLResult { DLL_Error = DLL_ErrorType.eAddrMismatch};
            }

            // Checked after the address, so a reply echoing an earlier request gives
            // eSequenceFailure before its payload is read.
            if(rxFrameHeader[2] != txSequencePrev)
            {
                return new I_UT_DLL.DLLResult { DLL_Error = DLL_ErrorType.eSequenceFailure };
            }
            // The payload length follows the sequence byte, at offset 3.
            UInt16 payLen = EndianBitConverter.ToUInt16(rxFrameHeader, 3, false );
            byte[] rxPayload = new byte[payLen];
            if (!phy.Recv(rxPayload, payLen))
            {
                return new I_UT_DLL.DLLResult { DLL_Error = DLL_ErrorType.eTimeout };
            }

            byte[] rxFrameFooter = new byte[2];
            if (phy.Recv(rxFrameFooter, 2))
            {
                UInt16 pRxSum = EndianBitConverter.ToUInt16(rxFrameFooter, 0, false);
                ushort pSumRxCalculated = 0;
                // The footer sum covers all seven header bytes, sequence and checksum included,
                // plus the payload.
                for (int i = 0; i < 7; i++)
                {
                    pSumRxCalculated += rxFrameHeader[i];
                }
                for (int i = 0; i < payLen; i++)
                {
                    pSumRxCalculated += rxPayload[i];
                }
                if (pSumRxCalculated != pRxSum)
                {
                    return new I_UT_DLL.DLLResult { DLL_Error = DLL_ErrorType.eChecksumFailure};
                }
                else
                {
                    // Updated only once the whole reply has passed its checks.
                    LastTransactionPeriod = (int)sw.Elapsed.TotalMilliseconds;
                }
            }
            else
            {
                return new I_UT_DLL.DLLResult { DLL_Error = DLL_ErrorType.eTimeout};
            }
            return new I_UT_DLL.DLLResult{ ResponseFrame = rxPayload, DLL_Error = DLL_ErrorType.eOK};
        }
    }
}
