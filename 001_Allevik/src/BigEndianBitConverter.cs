namespace Allevik
{
	/// <summary>
	/// <see cref="EndianBitConverter"/> for big-endian data.
	/// </summary>
	public sealed class BigEndianBitConverter : EndianBitConverter
	{
		/// <summary>
		/// Indicates the byte order ("endianess") in which data is converted using this class.
		/// </summary>
		public sealed override Endianness Endianness
		{
			get
			{
				return Endianness.BigEndian;
			}
		}

		/// <summary>
		/// Indicates whether bytes are little-endian.
		/// </summary>
		public sealed override bool IsLittleEndian()
		{
			return false;
		}

		protected override void CopyBytesImpl(long value, int bytes, byte[] buffer, int index)
		{
			// Index of the last byte written; the least significant byte goes there. For example,
			// value 0x0102 with bytes 2 yields buffer[index] = 0x01 and buffer[index + 1] = 0x02.
			int endOfIndex = index + bytes - 1;
			for( int i = 0; i < bytes; i++ )
			{
				buffer[endOfIndex - i] = (byte)( value & 0xFF );
				value >>= 8;
			}
		}

		protected override long FromBytes(byte[] buffer, int startIndex, int bytesToConvert)
		{
			long ret = 0;
			for( int i = 0; i < bytesToConvert; i++ )
			{
				// Each earlier byte is shifted up, so the first byte read ends as the most
				// significant. Reading 0x01, 0x02 gives 0x0102.
				ret = ( ret << 8 ) | buffer[startIndex + i];
			}
			return ret;
		}
	}
}
