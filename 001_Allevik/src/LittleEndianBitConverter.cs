/*
 * Little-endian implementation of the base bit converter, placing the lowest byte first.
 */
namespace Allevik
{
    public sealed class LittleEndianBitConverter : EndianBitConverter
    {
        public sealed override bool IsLittleEndian() => true;
        public sealed override Endianness Endianness => Endianness.LittleEndian;

        protected override void CopyBytesImpl(long value, int bytes, byte[] buffer, int index)
        {
            for (var i = 0; i < bytes; i++)
            {
                // Writes the low byte, then shifts it off; 0x0102 over 2 bytes gives
                // buffer[index]=0x02 and buffer[index+1]=0x01.
                buffer[i + index] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        protected override long FromBytes(byte[] buffer, int startIndex, int bytesToConvert)
        {
            var value = 0L;
            for (var i = 0; i < bytesToConvert; i++)
            {
                // Reads from the last byte back to the first so the first byte ends up lowest;
                // bytes 02 01 give 0x0102.
                value = (value << 8) | buffer[startIndex + bytesToConvert - 1 - i];
            }
            return value;
        }
    }
}
