/*
 * Turns CSV text, whole or as lines, into parsed columns with CSVReader, then into Compressor's
 * packed bytes.
 */
namespace Obrevik
{
	public class CSVCompressor
	{
		public static byte[] Compress(string data)
		{
			return CompressInternal((new CSVReader()).Read(data));
		}

		public static byte[] Compress(string[] data)
		{
			return CompressInternal((new CSVReader()).Read(data));
		}

		private static byte[] CompressInternal(CSVReaderResult csv)
		{
			return (new Compressor()).Compress(csv);
		}
	}
}
