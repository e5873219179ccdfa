namespace DiagProtocol
{
    /// <summary>CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320) as the SLIP V0/V1 frames carry it.</summary>
    public static class CRC32
    {
        public static uint crc32(byte[] data, uint length)
        {
            uint crc = 0xFFFFFFFFu;
            for (uint i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return ~crc;
        }
    }
}
