/*
 * Contract for a data-link layer that sends a payload through an I_UT_PHY to a slave and returns a
 * DLLResult. A DLLResult converts implicitly to true only when DLL_Error is eOK.
 */
using static I_UT_Protocol.OpResult;

namespace DiagProtocol
{
    public interface I_UT_DLL
    {
        int LastTransactionPeriod { get; set; }
        DLLResult SendAndReceive(I_UT_PHY phy, Object slaveID, byte[] txPayload);
        /// <summary>
        /// This default implementation wraps the synchronous call, so implementers that do not
        /// override it run the whole exchange synchronously.
        /// </summary>
        Task<DLLResult> SendAndReceiveAsync(I_UT_PHY phy, Object slaveID, byte[] txPayload) =>
            Task.FromResult(SendAndReceive(phy, slaveID, txPayload));
        public class DLLResult
        {
            public byte[] ResponseFrame { get; set; } = [];
            /// <summary>
            /// A result created without setting DLL_Error counts as a failure.
            /// </summary>
            public DLL_ErrorType DLL_Error { get; set; } = DLL_ErrorType.eUnknownError;
            public Boolean Res { get { return (DLL_Error == DLL_ErrorType.eOK); } }
            public static implicit operator Boolean(DLLResult obj)
            {
                return obj.Res;
            }

        }
    }
}
