/*
 * Decodes signed and unsigned 16- and 32-bit integers, 32-bit floats and 64-bit doubles from a
 * byte array at a given offset, in the byte order the caller names. Each method compares that
 * order with the machine's own, given by BitConverter.IsLittleEndian. When they match, it reads
 * the bytes in place; otherwise it copies them reversed into a small temporary array and reads
 * that. The buffer is never changed and no state is kept, so calls can come in any order.
 */
using System;
using System.Linq;

/* This module is used to read Exif data from JPEG images  */

namespace ExifLib
{
    public static class ExifIO
    {
        public static short ReadShort(byte[] Data, int offset, bool littleEndian)
        {

            // The test is true when the requested order equals the machine order, whichever that
            // is, so no bytes need swapping. In the other branch, bytes 0x12 0x34 read big-endian
            // on a little-endian machine become {0x34, 0x12}, giving 0x1234 = 4660.
            if ((littleEndian && BitConverter.IsLittleEndian) ||
                (!littleEndian && !BitConverter.IsLittleEndian)) //intel order
                return BitConverter.ToInt16(Data, offset);
            else
            {
                var tmpdata = new byte[2] { Data[offset + 1], Data[offset] };
                return BitConverter.ToInt16(tmpdata, 0);
            }
        }

        public static ushort ReadUShort(byte[] Data, int offset, bool littleEndian)
        {

            if ((littleEndian && BitConverter.IsLittleEndian) ||
                    (!littleEndian && !BitConverter.IsLittleEndian)) //intel order
                return BitConverter.ToUInt16(Data, offset);
            else
            {
                var tmpdata = new byte[2] { Data[offset + 1], Data[offset] };
                return BitConverter.ToUInt16(tmpdata, 0);
            }
        }

        public static int ReadInt(byte[] Data, int offset, bool littleEndian)
        {

            if ((littleEndian && BitConverter.IsLittleEndian) ||
                (!littleEndian && !BitConverter.IsLittleEndian)) //intel order
                return BitConverter.ToInt32(Data, offset);
            else
            {
                // Reversing all four bytes, not swapping pairs, is what turns big-endian 0x00 0x00
                // 0x01 0x00 into 256 on a little-endian machine; offset + 3 must lie inside Data.
                var tmpdata = new byte[4] { Data[offset + 3], Data[offset + 2], Data[offset + 1], Data[offset] };
                return BitConverter.ToInt32(tmpdata, 0);
            }
        }

        public static uint ReadUInt(byte[] Data, int offset, bool littleEndian)
        {

            if ((littleEndian && BitConverter.IsLittleEndian) ||
                    (!littleEndian && !BitConverter.IsLittleEndian)) //intel order
                return BitConverter.ToUInt32(Data, offset);
            else
            {
                var tmpdata = new byte[4] { Data[offset + 3], Data[offset + 2], Data[offset + 1], Data[offset] };
                return BitConverter.ToUInt32(tmpdata, 0);
            }
        }

        public static float ReadSingle(byte[] Data, int offset, bool littleEndian)
        {

            if ((littleEndian && BitConverter.IsLittleEndian) ||
                    (!littleEndian && !BitConverter.IsLittleEndian)) //intel order
                return BitConverter.ToSingle(Data, offset);
            else
            {
                var tmpdata = new byte[4] { Data[offset + 3], Data[offset + 2], Data[offset + 1], Data[offset] };
                return BitConverter.ToSingle(tmpdata, 0);
            }
        }

        public static double ReadDouble(byte[] Data, int offset, bool littleEndian)
        {

            if ((littleEndian && BitConverter.IsLittleEndian) ||
                    (!littleEndian && !BitConverter.IsLittleEndian)) //intel order
                return BitConverter.ToDouble(Data, offset);
            else
            {
                // The same full reversal over eight bytes; offset + 7 must lie inside Data.
                var tmpdata = new byte[8] { Data[offset + 7], Data[offset + 6], Data[offset + 5], Data[offset + 4], Data[offset + 3], Data[offset + 2], Data[offset + 1], Data[offset] };
                return BitConverter.ToDouble(tmpdata, 0);
            }
        }
    }
}
