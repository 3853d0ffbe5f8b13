// Stand-in for the MiscUtil library, which NuGet does not serve: only the members that
// Obrevik/src/Compressor.cs calls, writing integers in big-endian order.
using System.IO;

namespace MiscUtil.Conversion
{
	public class EndianBitConverter
	{
		public static readonly EndianBitConverter Big = new EndianBitConverter();

		private EndianBitConverter()
		{
		}

		public byte[] GetBytes(int value)
		{
			return new[] { (byte) (value >> 24), (byte) (value >> 16), (byte) (value >> 8), (byte) value };
		}
	}
}

namespace MiscUtil.IO
{
	using MiscUtil.Conversion;

	/// <summary>
	/// Writes straight to the stream, with no buffer to flush.
	/// </summary>
	public class EndianBinaryWriter
	{
		private readonly EndianBitConverter _bitConverter;
		private readonly Stream _stream;

		public EndianBinaryWriter(EndianBitConverter bitConverter, Stream stream)
		{
			_bitConverter = bitConverter;
			_stream = stream;
		}

		public void Write(int value)
		{
			Write(_bitConverter.GetBytes(value));
		}

		public void Write(byte[] value)
		{
			_stream.Write(value, 0, value.Length);
		}
	}
}
