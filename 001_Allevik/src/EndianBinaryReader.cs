using System.IO;
using System.Threading.Tasks;

namespace Allevik
{
	/// <summary>
	/// Reads integers from a stream in a given byte order. It reads exactly the bytes asked for,
	/// without buffering, and leaves the stream open, so its owner may go on using the stream.
	/// </summary>
	public class EndianBinaryReader
	{
		public EndianBinaryReader(EndianBitConverter bitConverter, Stream stream)
		{
			this.BitConverter = bitConverter;
			this.BaseStream = stream;
		}

		public Stream BaseStream { get; private set; }

		public EndianBitConverter BitConverter { get; private set; }

		public int ReadInt32()
		{
			var buffer = new byte[4];
			this.BaseStream.ReadExactly(buffer, 0, buffer.Length);
			return this.BitConverter.ToInt32(buffer, 0);
		}

		public async Task<int> ReadInt32Async()
		{
			var buffer = new byte[4];
			await this.BaseStream.ReadExactlyAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
			return this.BitConverter.ToInt32(buffer, 0);
		}
	}
}
