using System;
using System.Runtime.InteropServices;

namespace _dravaTixUltimatePairTools
{
    /// <summary>
    /// Byte helpers for the HID reports: structs to and from their marshalled bytes, and range
    /// copies.
    /// </summary>
    class SHBuffer
    {
        /// <summary>
        /// Returns the marshalled bytes of the struct.
        /// </summary>
        public static byte[] StructToBytes<T>(T value) where T : struct
        {
            byte[] bytes = new byte[getLength<T>()];
            MemoryMarshal.Write(bytes, in value);
            return bytes;
        }

        /// <summary>
        /// Copies count bytes from src at srcOffset to dst at dstOffset.
        /// </summary>
        public static void memcpy(byte[] dst, int dstOffset, byte[] src, int srcOffset, int count)
        {
            Buffer.BlockCopy(src, srcOffset, dst, dstOffset, count);
        }

        /// <summary>
        /// Reads a T from the bytes of buffer at offset.
        /// </summary>
        public static T copy<T>(byte[] buffer, int offset) where T : struct
        {
            return MemoryMarshal.Read<T>(buffer.AsSpan(offset));
        }

        /// <summary>
        /// The marshalled size of T.
        /// </summary>
        public static int getLength<T>() where T : struct
        {
            return Marshal.SizeOf<T>();
        }
    }
}
