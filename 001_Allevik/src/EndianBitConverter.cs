namespace Allevik
{
	/// <summary>
	/// Converts between integers and bytes in the byte order of the derived class.
	/// </summary>
	public abstract class EndianBitConverter
	{
		/// <summary>
		/// Indicates the byte order ("endianess") in which data is converted using this class.
		/// </summary>
		public abstract Endianness Endianness { get; }

		/// <summary>
		/// Indicates whether bytes are little-endian.
		/// </summary>
		public abstract bool IsLittleEndian();

		protected abstract void CopyBytesImpl(long value, int bytes, byte[] buffer, int index);

		protected abstract long FromBytes(byte[] buffer, int startIndex, int bytesToConvert);

		public byte[] GetBytes(int value)
		{
			var buffer = new byte[4];
			this.CopyBytesImpl(value, 4, buffer, 0);
			return buffer;
		}

		public int ToInt32(byte[] value, int startIndex)
		{
			return unchecked((int)this.FromBytes(value, startIndex, 4));
		}
	}
}
