using System;
using System.Linq;

namespace DiagProtocol
{
    /// <summary>
    /// Utility class for handling endianness conversions between different systems
    /// </summary>
    public static class EndianBitConverter
    {
        /// <summary>
        /// Enumeration for endianness types
        /// </summary>
        public enum Endian
        {
            BigEndian,
            LittleEdian
        }

        /// <summary>
        /// Converts a UInt16 value to bytes using the specified endianness
        /// </summary>
        /// <param name="value">The UInt16 value to convert</param>
        /// <param name="targetLittleEndian">True if target system uses little endian, false for big endian</param>
        /// <returns>Byte array with the specified endianness</returns>
        public static byte[] GetBytes(ushort value, bool targetLittleEndian)
        {
            // Get the system's byte representation
            byte[] bytes = BitConverter.GetBytes(value);
            
            // If the target endianness differs from the system's, reverse the bytes
            if (targetLittleEndian != BitConverter.IsLittleEndian)
            {
                // BitConverter.GetBytes returns a new array in host order, so reversing it in
                // place touches no other data. Example: 0x1234 for a big-endian target on a
                // little-endian host becomes {0x34, 0x12}, then {0x12, 0x34}.
                Array.Reverse(bytes);
            }
            
            // Always 2 bytes long.
            return bytes;
        }

        /// <summary>
        /// Converts a UInt32 value to bytes using the specified endianness
        /// </summary>
        /// <param name="value">The UInt32 value to convert</param>
        /// <param name="targetLittleEndian">True if target system uses little endian, false for big endian</param>
        /// <returns>Byte array with the specified endianness</returns>
        public static byte[] GetBytes(uint value, bool targetLittleEndian)
        {
            // Get the system's byte representation
            byte[] bytes = BitConverter.GetBytes(value);
            
            // If the target endianness differs from the system's, reverse the bytes
            if (targetLittleEndian != BitConverter.IsLittleEndian)
            {
                // Reversing all 4 bytes flips the whole word. Example: 0x12345678 for a big-endian
                // target gives {0x12, 0x34, 0x56, 0x78}.
                Array.Reverse(bytes);
            }
            
            // Always 4 bytes long.
            return bytes;
        }

        /// <summary>
        /// Converts bytes to UInt16 using the specified endianness
        /// </summary>
        /// <param name="value">The byte array to convert</param>
        /// <param name="startIndex">Starting index in the byte array</param>
        /// <param name="targetLittleEndian">True if source system uses little endian, false for big endian</param>
        /// <returns>UInt16 value with the specified endianness</returns>
        public static ushort ToUInt16(byte[] value, int startIndex, bool targetLittleEndian)
        {
            // Both paths need 2 bytes at startIndex. The reversed path copies those 2 bytes and
            // flips the copy, so the caller's array is never changed. Example: {0x12, 0x34} read
            // as big endian on a little-endian host gives 0x1234.
            if (targetLittleEndian == BitConverter.IsLittleEndian)
            {
                // Use standard conversion when endianness matches
                return BitConverter.ToUInt16(value, startIndex);
            }
            else
            {
                // Reverse the bytes when converting between different endianness
                return BitConverter.ToUInt16(value.Skip(startIndex).Take(2).Reverse().ToArray(), 0);
            }
        }

        /// <summary>
        /// Converts bytes to UInt32 using the specified endianness
        /// </summary>
        /// <param name="value">The byte array to convert</param>
        /// <param name="startIndex">Starting index in the byte array</param>
        /// <param name="targetLittleEndian">True if source system uses little endian, false for big endian</param>
        /// <returns>UInt32 value with the specified endianness</returns>
        public static uint ToUInt32(byte[] value, int startIndex, bool targetLittleEndian)
        {
            // Same rule with 4 bytes. Example: {0x12, 0x34, 0x56, 0x78} read as big endian on a
            // little-endian host gives 0x12345678.
            if (targetLittleEndian == BitConverter.IsLittleEndian)
            {
                // Use standard conversion when endianness matches
                return BitConverter.ToUInt32(value, startIndex);
            }
            else
            {
                // Reverse the bytes when converting between different endianness
                return BitConverter.ToUInt32(value.Skip(startIndex).Take(4).Reverse().ToArray(), 0);
            }
        }
    }
}
