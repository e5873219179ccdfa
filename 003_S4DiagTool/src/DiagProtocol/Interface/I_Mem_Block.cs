/*
 * Interface for a memory block at a virtual address that can allocate a read buffer and then
 * decode the bytes read into it.
 */
namespace DiagProtocol
{
    public interface I_Mem_Block
    {
        uint VA { get; }

        byte[] Block { get; }
        uint BlockSize { get;  }


        byte[] AllocReadBuffer();

        void ProcessReadBuffer(byte[] readBuffer, int initialOffset = 0);
    }
}
