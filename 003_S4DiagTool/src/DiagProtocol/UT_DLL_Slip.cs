/*
 * SLIP-based data link. Each call encodes the payload, flushes the physical layer, resets the
 * shared static decoder and sends. It then polls every 10 ms, feeding each received byte to the
 * decoder, until a complete frame decodes or a silence timeout expires. Because the decoder is
 * static, only one transaction may run at a time across all instances. Subclasses add checksums or
 * headers around the payload and read SlipEncoder.SlipFrame again after this base call returns.
 */
namespace DiagProtocol
{
    public class UT_DLL_Slip : I_UT_DLL
    {
        // Response timeout from begin of transaction to the first byte
        public int RESP_TIMEOUT = 1200;
        /// <summary>
        /// Maximum silence in ms between bytes once the reply has started. RESP_TIMEOUT applies
        /// only until the first byte arrives.
        /// </summary>
        public int IB_TIMEOUT = 100;

        /// <summary>
        /// Milliseconds from the start of the call to a decoded reply; it is updated only on
        /// success.
        /// </summary>
        public int LastTransactionPeriod { get; set; }

        virtual public I_UT_DLL.DLLResult SendAndReceive(I_UT_PHY phy, Object slaveID, byte[] txPayload)
        {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            byte[] txFrame = SlipEncoder.SlipEncode(txPayload, txPayload.Length);
            // Flushing before the decoder reset and send keeps stale bytes from an earlier
            // exchange out of this reply.
            phy.Flush();
            // reset the decoder
            SlipEncoder.SlipReset();
            phy.Send(txFrame, txFrame.Length);
            // default for exit in case of timeout
            DateTime exitTime = DateTime.Now;
            byte[] rxData = new byte[1];
            int rxCnt = 0;
            do
            {
                Thread.Sleep(10);
                // Drains every byte already available before sleeping again.
                while (phy.Recv(rxData, 1))
                {
                    rxCnt++;
                    // SlipProcess returns true only with a non-empty frame, so the first true
                    // result returns a copy. The copy is needed because SlipFrame is reused by
                    // later decoding.
                    while (SlipEncoder.SlipProcess(rxData[0]))
                    {
                        if (SlipEncoder.SlipFrameLength > 0)
                        {
                            byte[] rxFrm = new byte[SlipEncoder.SlipFrameLength];
                            Array.Copy(SlipEncoder.SlipFrame, 0, rxFrm, 0, SlipEncoder.SlipFrameLength);
                            LastTransactionPeriod = (int)sw.Elapsed.TotalMilliseconds;
                            return new I_UT_DLL.DLLResult { ResponseFrame = rxFrm, DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eOK };
                        }
                    }
                    // Moving exitTime on each byte measures the timeout from the last byte
                    // received. Example: with no reply the wait ends about 1200 ms after sending,
                    // but after any byte, 100 ms of silence ends it.
                    exitTime = DateTime.Now;
                }
            } while ((DateTime.Now - exitTime).TotalMilliseconds <= (rxCnt == 0 ? RESP_TIMEOUT : IB_TIMEOUT));

            // Covers both no reply at all and a reply that never reached a closing END.
            return new I_UT_DLL.DLLResult { DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eTimeout };
        }


        /// <summary>
        /// Same flow as the synchronous version, except that a false result from SendAsync returns
        /// eTxFailure right away.
        /// </summary>
        public virtual async Task<I_UT_DLL.DLLResult> SendAndReceiveAsync(I_UT_PHY phy, Object slaveID, byte[] txPayload)
        {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            byte[] txFrame = SlipEncoder.SlipEncode(txPayload, txPayload.Length);
            phy.Flush();
            // reset the decoder
            SlipEncoder.SlipReset();
            if (!await phy.SendAsync(txFrame, txFrame.Length))
            {
                return new I_UT_DLL.DLLResult { DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eTxFailure };
            }
            // default for exit in case of timeout
            DateTime exitTime = DateTime.Now;
            byte[] rxData = new byte[1];
            int rxCnt = 0;
            do
            {
                await Task.Delay(10);
                while (await phy.RecvAsync(rxData, 1))
                {
                    rxCnt++;
                    while (SlipEncoder.SlipProcess(rxData[0]))
                    {
                        if (SlipEncoder.SlipFrameLength > 0)
                        {
                            byte[] rxFrm = new byte[SlipEncoder.SlipFrameLength];
                            Array.Copy(SlipEncoder.SlipFrame, 0, rxFrm, 0, SlipEncoder.SlipFrameLength);
                            LastTransactionPeriod = (int)sw.Elapsed.TotalMilliseconds;
                            return new I_UT_DLL.DLLResult { ResponseFrame = rxFrm, DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eOK };
                        }
                    }
                    exitTime = DateTime.Now;
                }
            } while ((DateTime.Now - exitTime).TotalMilliseconds <= (rxCnt == 0 ? RESP_TIMEOUT : IB_TIMEOUT));
            return new I_UT_DLL.DLLResult { DLL_Error = UT_Protocol.OpResult.DLL_ErrorType.eTimeout };
        }

    }
}
