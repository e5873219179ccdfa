/*
 * Implements SLIP framing. SlipEncode wraps a buffer in END bytes and escapes any END or ESC
 * inside it, while SlipProcess decodes received bytes one at a time into a single static buffer.
 * All decoder state is static, so only one decode can be in progress per process. Callers call
 * SlipReset before an exchange and must read SlipFrame and SlipFrameLength as soon as SlipProcess
 * returns true, because the next data byte overwrites SlipFrame from index 0.
 */
using UT_Protocol;
using static I_UT_Protocol.OpResult;

namespace DiagProtocol
{
    class SlipEncoder
    {
        /// <summary>
        /// Decoded bytes beyond this count are dropped, and the frame still completes at END with a
        /// truncated length.
        /// </summary>
        private const int MAX_SLIP_FRAME_LENGTH = 10000;

        public const byte END = 0xC0;              /* indicates end of packet */
        private const byte ESC = 0xDB;              /* indicates byte stuffing */
        private const byte ESC_END = 0xDC;          /* ESC ESC_END means END data byte */
        private const byte ESC_ESC = 0xDD;          /* ESC ESC_ESC means ESC data byte */

        private static bool frameEscaped = false;
        private static int frameLength = 0;
        /// <summary>
        /// Counts raw received bytes, escapes included, for the current frame; it resets at END and
        /// in SlipReset.
        /// </summary>
        private static int stuffedFrameLength = 0;
        public static int SlipFrameLength;
        public static byte[] SlipFrame = new byte[MAX_SLIP_FRAME_LENGTH];

        public static void SlipReset()
        {
            frameEscaped = false;
            frameLength = 0;
            stuffedFrameLength = 0;

        }

        /// <summary>
        /// Returns true only for an END that follows at least one decoded byte. A leading or
        /// repeated END just resets the counters. Example: C0 01 DB DC C0 gives SlipFrameLength 2
        /// with frame bytes 01 C0.
        /// </summary>
        public static bool SlipProcess(byte c)
        {
            bool res = false;
            stuffedFrameLength++;
            if (frameEscaped)
            {
                // Any byte after ESC other than ESC_END or ESC_ESC is stored unchanged.
                switch (c)
                {
                    case ESC_END: c = END; break;
                    case ESC_ESC: c = ESC; break;
                }
                if (frameLength < MAX_SLIP_FRAME_LENGTH)
                {
                    SlipFrame[frameLength++] = c;
                }
                frameEscaped = false;
            }
            else
            {
                switch (c)
                {
                    case END:
                        if (frameLength > 0)
                        {
                            // END of frame
                            res = true;
                            SlipFrameLength = frameLength;
                        }
                        frameLength = 0;
                        stuffedFrameLength = 0;
                        break;
                    case ESC:
                        // Next character is escaped
                        frameEscaped = true;
                        break;
                    default:
                        if (frameLength < MAX_SLIP_FRAME_LENGTH)
                        {
                            // Otherwise, just save the character here
                            SlipFrame[frameLength++] = c;
                        }
                        break;
                }
            }
            return res;
        }

        /// <summary>
        /// Sizes the buffer for the worst case, where every byte is escaped plus two END markers,
        /// then trims it. Example: {01, C0} becomes C0 01 DB DC C0. src_len must not exceed
        /// src.Length.
        /// </summary>
        public static byte[] SlipEncode(byte[] src, int src_len)
        {
            int i;
            int dstp = 0;
            byte[] dst = new byte[src_len * 2 + 2];
            dst[dstp++] = END;
            for (i = 0; i < src_len; i++)
            {
                switch (src[i])
                {
                    case END:
                        dst[dstp++] = ESC;
                        dst[dstp++] = ESC_END;
                        break;
                    case ESC:
                        dst[dstp++] = ESC;
                        dst[dstp++] = ESC_ESC;
                        break;
                    default:
                        dst[dstp++] = src[i];
                        break;
                }
            }
            dst[dstp++] = END;
            Array.Resize(ref dst, dstp);
            return dst;
        }

    }


}
