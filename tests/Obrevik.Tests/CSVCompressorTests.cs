using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Obrevik.Tests
{
	public class CSVCompressorTests
	{
		/// <summary>
		/// Splits the packed bytes as a reader of the format does: the big-endian header length, the
		/// zlib header text, then the data bits, each byte read from its high bit.
		/// </summary>
		private static (string header, int[] bits) Unpack(byte[] packed)
		{
			var length = packed[0] << 24 | packed[1] << 16 | packed[2] << 8 | packed[3];
			using (var zlib = new ZLibStream(new MemoryStream(packed, 4, length), CompressionMode.Decompress))
			{
				var bits = packed.Skip(4 + length).SelectMany(b => Enumerable.Range(0, 8).Select(i => b >> (7 - i) & 1));
				return (new StreamReader(zlib).ReadToEnd(), bits.ToArray());
			}
		}

		/// <summary>
		/// Reads values of the given widths, each least significant bit first, and checks that only
		/// zero padding up to the end of the next byte follows them.
		/// </summary>
		private static int[] Values(int[] bits, params int[] widths)
		{
			var values = new int[widths.Length];
			var pos = 0;
			for (var i = 0; i < widths.Length; i++)
				for (var b = 0; b < widths[i]; b++)
					values[i] |= bits[pos++] << b;
			Assert.Equal(Enumerable.Repeat(0, (pos/8 + 1)*8 - pos), bits.Skip(pos));
			return values;
		}

		[Fact]
		public void Compress_Text_PacksSemicolonRowsWithQuotedSeparator()
		{
			var (header, bits) = Unpack(CSVCompressor.Compress("Name;City;Sales\nAnna;\"Oslo; Norway\";12\nBen;Bergen;7\n"));
			Assert.Equal("Name|Name|1|Anna|Ben\nCity|City|1|Oslo; Norway|Bergen\nMeasures|Sales|0|7|3|\n", header);
			Assert.Equal(new[] { 1, 1, 5, 2, 2, 0 }, Values(bits, 2, 2, 3, 2, 2, 3));
		}

		[Fact]
		public void Compress_Lines_PacksEachLineAsARow()
		{
			var (header, bits) = Unpack(CSVCompressor.Compress(new[] { "Color,Size,Price", "red,S,10", "blue,M,25", "red,M,12" }));
			Assert.Equal("Color|Color|1|red|blue\nSize|Size|1|S|M\nMeasures|Price|0|10|4|\n", header);
			Assert.Equal(new[] { 1, 1, 0, 2, 2, 15, 1, 2, 2 }, Values(bits, 2, 2, 4, 2, 2, 4, 2, 2, 4));
		}

		[Fact]
		public void ColumnKinds_FollowPrefixesAndLevels()
		{
			var (header, bits) = Unpack(CSVCompressor.Compress(
				"+Code,-Amount,d+Day,D+Date,D4+Time,Region,Region:City\n" +
				"007,5,2020-03-15,2021-12-01,2022-05-09,North,Oslo\n" +
				"008,7,2020-04-15,2021-11-01,2022-05-09,North,Bergen\n"));
			Assert.Equal("Code|Code|1|007|008\n" +
				"Measures|Amount|0|5|2|\n" +
				"Day|Day.Year|1|2020\n" +
				"Day|Day.Month|1|mar|apr\n" +
				"Day|Day.Day|1|15\n" +
				"Date|Date:Date.Year:Date.Month:Date.Day|2|2021~-1|dec~0|1~1|nov~0|1~3\n" +
				"Time|Time:Time.Year:Time.Quarter:Time.Month:Time.Day|2|2022~-1|Quarter 2~0|May~1|9~2\n" +
				"Region|Region:Region:City|2|North~-1|Oslo~0|Bergen~0\n", header);
			Assert.Equal(new[] { 1, 0, 1, 1, 1, 3, 4, 2, 2, 2, 1, 2, 1, 5, 4, 3 },
				Values(bits, 2, 2, 1, 2, 1, 3, 3, 2, 2, 2, 1, 2, 1, 3, 3, 2));
		}

		[Fact]
		public void Facts_WriteSignEmptyCellsAndFractionsAtOneScale()
		{
			// The fraction comes before the integer part; a negative value sets the bit above it,
			// and an empty cell is NaN, written as all ones.
			var (header, bits) = Unpack(CSVCompressor.Compress("Name,Value\na,-3.25\nb,\nc,4\n"));
			Assert.Equal("Name|Name|1|a|b|c\nMeasures|Value|0|-0|4|N|F[2/5]\n", header);
			Assert.Equal(new[] { 1, 25, 11, 2, 0, 15, 3, 0, 4 }, Values(bits, 2, 5, 4, 2, 5, 4, 2, 5, 4));

			// A shorter, larger fraction seen first still counts at the column's final length.
			(header, bits) = Unpack(CSVCompressor.Compress("Name,Price\na,0.5\nb,0.25\n"));
			Assert.Equal("Name|Name|1|a|b\nMeasures|Price|0|0|1||F[2/6]\n", header);
			Assert.Equal(new[] { 1, 50, 0, 2, 25, 0 }, Values(bits, 2, 6, 1, 2, 6, 1));

			// A value that would print in exponent notation keeps its fraction.
			(header, bits) = Unpack(CSVCompressor.Compress("Name,Rate\na,0.00001\nb,0.5\n"));
			Assert.Equal("Name|Name|1|a|b\nMeasures|Rate|0|0|1||F[5/16]\n", header);
			Assert.Equal(new[] { 1, 1, 0, 2, 50000, 0 }, Values(bits, 2, 16, 1, 2, 16, 1));

			// An integer part beyond a float's precision keeps its exact min.
			(header, bits) = Unpack(CSVCompressor.Compress("Name,Pop\na,16777219\n"));
			Assert.Equal("Name|Name|1|a\nMeasures|Pop|0|16777219|1|\n", header);
			Assert.Equal(new[] { 1, 0 }, Values(bits, 1, 1));
		}

		[Fact]
		public void Facts_ReadDotAsDecimalMarkUnderAnyCulture()
		{
			var culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				var (header, bits) = Unpack(CSVCompressor.Compress("Name,Price\na,174.5\nb,99\n"));
				Assert.Equal("Name|Name|1|a|b\nMeasures|Price|0|99|7||F[1/3]\n", header);
				Assert.Equal(new[] { 1, 5, 75, 2, 0, 0 }, Values(bits, 2, 3, 7, 2, 3, 7));
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public void Reader_TrimsCaptionsSkipsBlankLinesAndNeedsADataLine()
		{
			var (header, bits) = Unpack(CSVCompressor.Compress("Name;\" Price \"\na;1\n\n   \nb;\"2\"\n"));
			Assert.Equal("Name|Name|1|a|b\nMeasures|Price|0|1|1|\n", header);
			Assert.Equal(new[] { 1, 0, 2, 1 }, Values(bits, 2, 1, 2, 1));

			Assert.Throws<IndexOutOfRangeException>(() => CSVCompressor.Compress("Name,Price"));
		}
	}
}
