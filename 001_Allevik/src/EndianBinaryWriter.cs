using System.IO;
using System.Threading.Tasks;

namespace Allevik
{
	/// <summary>
	/// Writes integers to a stream in a given byte order, straight through and without closing the
	/// stream, so its owner may go on using the stream.
	/// </summary>
	public class EndianBinaryWriter
	{
		public EndianBinaryWriter(EndianBitConverter bitConverter, Stream stream)
		{
			this.BitConverter = bitConverter;
			this.BaseStream = stream;
		}

		public Stream BaseStream { get; private set; }

		public EndianBitConverter BitConverter { get; private set; }

		public Task WriteAsync(int value)
		{
			var buffer = this.BitConverter.GetBytes(value);
			return this.BaseStream.WriteAsync(buffer, 0, buffer.Length);
		}
	}
}
