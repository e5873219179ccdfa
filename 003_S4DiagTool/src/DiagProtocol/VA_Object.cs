/*
 * Turns an object into a flat byte block and back by reflection. Fields picks the public
 * properties marked SerialisationField, ordered by their sequence number. SizeOf gives each
 * property's width, and both Block and ProcessReadBuffer walk that same list, moving an offset
 * forward by each width. BlockSize is the sum of those widths, so a buffer from AllocReadBuffer
 * holds exactly one block read from offset zero.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace DiagProtocol
{
    /// <summary>
    /// VA_Object class
    ///
    /// A block of the programmer's memory at a virtual address. Its [SerialisationField]
    /// properties, in sequence order, are the block: packed, little-endian numbers, byte arrays
    /// and NUL-padded ASCII strings of their [FieldSize].
    /// </summary>
    public abstract class VA_Object : I_Mem_Block
    {
        public abstract uint VA { get; }

        public byte[] Block
        {
            get
            {
                // The array starts zeroed, so any part of a field slot left unwritten reads as
                // NUL, which pads short strings.
                byte[] block = new byte[BlockSize];
                int offset = 0;
                foreach (PropertyInfo p in Fields())
                {
                    int size = SizeOf(p);
                    object? value = p.GetValue(this);
                    // A value of any other type, or a null, gives no bytes and leaves its slot
                    // zeroed.
                    byte[] bytes = value switch
                    {
                        string s => Encoding.ASCII.GetBytes(s),
                        byte[] b => b,
                        byte b => new[] { b },
                        ushort u => BitConverter.GetBytes(u),
                        short i => BitConverter.GetBytes(i),
                        uint u => BitConverter.GetBytes(u),
                        int i => BitConverter.GetBytes(i),
                        _ => Array.Empty<byte>()
                    };
                    // Values are truncated to the slot: a 10-character string in an 8-byte field
                    // keeps only its first 8 bytes.
                    Array.Copy(bytes, 0, block, offset, Math.Min(size, bytes.Length));
                    offset += size;
                }
                return block;
            }
        }

        public uint BlockSize { get => (uint)Fields().Sum(SizeOf); }

        public byte[] AllocReadBuffer() => new byte[BlockSize];

        public void ProcessReadBuffer(byte[] readBuffer, int initialOffset = 0)
        {
            int offset = initialOffset;
            foreach (PropertyInfo p in Fields())
            {
                int size = SizeOf(p);
                Type t = p.PropertyType;
                // A string is read up to its first NUL, so the bytes "AB\0\0" give "AB". Any type
                // not listed here is read as a 4-byte int.
                object value =
                    t == typeof(string) ? Encoding.ASCII.GetString(readBuffer, offset, size).Split('\0')[0]
                    : t == typeof(byte[]) ? readBuffer.AsSpan(offset, size).ToArray()
                    : t == typeof(byte) ? readBuffer[offset]
                    : t == typeof(ushort) ? BitConverter.ToUInt16(readBuffer, offset)
                    : t == typeof(short) ? BitConverter.ToInt16(readBuffer, offset)
                    : t == typeof(uint) ? BitConverter.ToUInt32(readBuffer, offset)
                    : BitConverter.ToInt32(readBuffer, offset);
                p.SetValue(this, value);
                offset += size;
            }
        }

        /// <summary>
        /// The properties are found and sorted again on every call, so Block, BlockSize and
        /// ProcessReadBuffer each scan them anew.
        /// </summary>
        private System.Collections.Generic.IEnumerable<PropertyInfo> Fields() =>
            GetType().GetProperties()
                .Where(p => p.GetCustomAttribute<SerialisationFieldAttribute>() != null)
                .OrderBy(p => p.GetCustomAttribute<SerialisationFieldAttribute>()!.GetSequence());

        private static int SizeOf(PropertyInfo p)
        {
            // A missing FieldSize, or a size of zero or less, falls back to the type's width. That
            // is 1 for byte, 2 for short and ushort, and 4 for everything else, including a string
            // or byte[] with no FieldSize.
            int declared = p.GetCustomAttribute<FieldSizeAttribute>()?.GetLength() ?? 0;
            if (declared > 0) return declared;
            Type t = p.PropertyType;
            return t == typeof(byte) ? 1 : t == typeof(ushort) || t == typeof(short) ? 2 : 4;
        }
    }
}
