/*
 * Contract for the diagnostic protocol. An implementation builds request frames for 32-bit reads,
 * writes, unlock and baud-rate changes, and decodes each matching response into a ServiceResult.
 * An AES key can be set, and IsEncrypted reports the encryption state.
 */
using System;

namespace DiagProtocol
{
    public interface I_UT_Service
    {
        public enum Service_CMDType
        {
            CMD_READ32 = 1,
            CMD_WRITE32,
            CMD_READ32_AES,
            CMD_WRITE32_AES,
            CMD_UNLOCK32_AES,

            RSP_FLAG  = 1 << 7,
            /// <summary>
            /// Each response code is its command code with bit 7 set. CMD_READ32_RSP is 1 | 0x80 =
            /// 129, and the members after it count on from there, so CMD_WRITE32_RSP is 130, which
            /// equals 2 | 0x80.
            /// </summary>
            CMD_READ32_RSP = CMD_READ32 | RSP_FLAG,
            CMD_WRITE32_RSP,
            CMD_READ32_AES_RSP,
            CMD_WRITE32_AES_RSP,
            CMD_UNLOCK32_AES_RSP,
        }

        void SetAESKey(byte[] new_key);
        bool IsEncrypted();

        byte[] ConstructReadRequest(uint vaddr, uint length);

        public class ServiceResult
        {
            public enum Service_ResponseType
            {
                eOK = 0,
                eBad,
                eNoAccess
            }

            public  byte[] ResponseFrame { get; set; } = Array.Empty<byte>();
            /// <summary>
            /// Defaults to -1, so a new result reads as failed. Res and the implicit bool
            /// conversion are true only when the error is exactly 0.
            /// </summary>
            public int Service_Error { get; set; } = -1;
            public bool Res { get => this.Service_Error == 0; }
            public static implicit operator bool(ServiceResult obj) => obj.Res;

            public uint unlock_code;

        }
        public ServiceResult ProcessReadResponse(byte[] respData, uint reqLength);
        byte[] ConstructWriteRequest(uint vaddr, byte[] wrData);
        ServiceResult ProcessWriteResponse(byte[] respData);

        byte[] ConstructUnlockRequest(uint unlock_code);
        ServiceResult ProcessUnlockResponse(byte[] respData);

        byte[] ConstructSetBaudrateRequest(int newBaudRate);
        ServiceResult ProcessSetBaudrateResponse(byte[] respData);


    }
}
