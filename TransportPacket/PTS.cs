/*
 * Packs and unpacks 33-bit timestamps, both in the five-byte PES layout with marker bits between
 * the pieces and in the first five bytes of a PCR field.
 */
namespace TransportPacket
{
    public class PTS
    {
        public static long getPTSfromBytes(byte[] array, int offset, bool trim)
        {
            // Bits 3..1 of byte 0 become bits 32..30, byte 1 bits 29..22, bits 7..1 of byte 2 bits
            // 21..15, byte 3 bits 14..7, and bits 7..1 of byte 4 bits 6..0.
            long result = ((long)(array[offset + 0] & 0x0E) << 29) | ((long)(array[offset + 1] & 0xFF) << 22)
                        | ((long)(array[offset + 2] & 0xFE) << 14) | ((long)(array[offset + 3] & 0xFF) << 7)
                        | (long)((array[offset + 4] & 0xFE) >> 1);
            if (trim)
            {
                // Trimming keeps the low 32 bits, so bit 32 is dropped.
                result &= 0x00FFFFFFFF;
            }
            return result;
        }
        public static void setPES_PTSField(byte[] array, int offset, long _value)
        {
            ulong value = (ulong)_value;

            // Bit 0 of bytes 0, 2 and 4 is set as a marker, and byte 0 gets the prefix nibble 0x2,
            // which callers may overwrite.
            array[offset + 0] = (byte)(0x21 | (0x0E & (value >> 29)));
            array[offset + 1] = (byte)((0xFF & (value >> 22)));
            array[offset + 2] = (byte)((0x01) | (0xFE & (value >> 14)));
            array[offset + 3] = (byte)((0xFF & (value >> 7)));
            array[offset + 4] = (byte)((0x01) | (0xFE & (value << 1)));
        }
        public static void setPCR(byte[] array, int offset, long _pcr)
        {
            ulong pcr = (ulong)_pcr;

            // Bits 32..1 of the base fill bytes 0..3 and bit 0 goes to the top bit of byte 4,
            // whose other seven bits are written as zero.
            array[offset + 0] = (byte)(0xFF & (pcr >> 25));
            array[offset + 1] = (byte)(0xFF & (pcr >> 17));
            array[offset + 2] = (byte)(0xFF & (pcr >> 9));
            array[offset + 3] = (byte)(0xFF & (pcr >> 1));
            array[offset + 4] = (byte)((0x1 & pcr) << 7);
        }

        public static long getPCR(byte[] array, int offset, bool trim)
        {
            long result = ((long)(array[offset + 0] & 0xFF) << 25) | ((long)(array[offset + 1] & 0xFF) << 17)
                        | ((long)(array[offset + 2] & 0xFF) << 9) | ((long)(array[offset + 3] & 0xFF) << 1)
                        | ((long)(array[offset + 4] & 0x80) >> 7);
            if (trim)
            {
                result &= 0x00FFFFFFFF;
            }
            return result;
        }
    }
}
