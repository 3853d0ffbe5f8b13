/*
 * Packs a parsed CSV into bytes: a zlib-compressed text header followed by a bit stream of row
 * values. Compress runs its steps in a fixed order because each feeds the next: AnalyzeHeader
 * sizes member columns and lists the fact columns, AnalyzeRows gathers ranges, NaN and sign flags
 * and decimal fractions, CountCapacity turns these into bit widths, and ComposeFileData writes
 * header and data. The pending byte and its bit count are shared by every WriteBits call, so
 * values are packed back to back across columns and rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MiscUtil.IO;

namespace Obrevik
{
	class Compressor
	{
		/// <summary>
		/// One entry per Column, at the same index.
		/// </summary>
		private List<ColumnProperties> _headerProps;
		private List<int> _measureIndices;
		/// <summary>
		/// Per row, the fraction digits of each fact column, or an empty array for a row with none.
		/// </summary>
		private List<string[]> _fractions;
		private CSVReaderResult _csv;
		public List<byte> _dataBytes;
		/// <summary>
		/// The pending output byte; _bits counts how many bits it holds.
		/// </summary>
		private byte _byte;
		private byte _bits;
		private byte[] _result;

		public byte[] Compress(CSVReaderResult csv)
		{
			_csv = csv;
			AnalyzeHeader(csv.header);
			AnalyzeRows(csv.rows);
			CountCapacity();
			ComposeFileData();
			return _result;
		}

		private void AnalyzeHeader(List<Column> header)
		{
			_headerProps = new List<ColumnProperties>();
			_measureIndices = new List<int>();
			for (var i = 0; i < header.Count; i++)
			{
				_headerProps.Add(new ColumnProperties());
				if (header[i].type == ColumnType.FACT)
				{
					_measureIndices.Add(i);
				}
				else
				{
					// Member indices run from 1 to members.Count, so BitLength of the count fits
					// the largest: 4 members need 3 bits.
					_headerProps[i].capacity = BitLength(header[i].members.Count);
				}
			}
		}

		/// <summary>
		/// Number of binary digits of |value|: 5 gives floor(2.32) + 1 = 3, and zero gives 1.
		/// </summary>
		private int BitLength(double value)
		{
			return value == 0 ? 1 : (int) Math.Floor(Math.Log(Math.Abs(value))/Math.Log(2)) + 1;
		}

		private void AnalyzeRows(List<double[]> rows)
		{
			_fractions = new List<string[]>(rows.Count);
			// All rows share one empty array until CheckFraction gives a row its own.
			_fractions.AddRange(Enumerable.Repeat<string[]>(new string[] {}, rows.Count));
			for (var rowIdx = 0; rowIdx < rows.Count; rowIdx++)
			{
				foreach (var colIdx in _measureIndices)
				{
					AnalyzeFact(rowIdx, colIdx, rows[rowIdx][colIdx]);
				}
			}
		}

		private void AnalyzeFact(int rowIdx, int colIdx, double value)
		{
			// Plain fixed-point digits with '.' as the decimal mark, so 1E-05 keeps its fraction.
			var valueStr = value.ToString("0.###################", CultureInfo.InvariantCulture);
			var fact = valueStr.Split('.');
			int intPart;
			// Only the magnitude of the integer part sets min and max, since the sign is tracked
			// apart. NaN formats as text that does not parse, so it counts as 0 here.
			int.TryParse(fact[0], out intPart);
			CheckMin(colIdx, Math.Abs(intPart));
			CheckMax(colIdx, Math.Abs(intPart));
			CheckNaN(colIdx, value);
			CheckNeg(colIdx, value);
			if (fact.Length > 1)
			{
				CheckFraction(rowIdx, colIdx, fact[1]);
				CheckFractionLength(colIdx, fact[1]);
				CheckFractionMax(colIdx, fact[1]);
			}
		}

		private void CheckMin(int colIdx, double value)
		{
			if (double.IsNaN(_headerProps[colIdx].min) || value < _headerProps[colIdx].min)
				_headerProps[colIdx].min = value;
		}

		private void CheckMax(int colIdx, double value)
		{
			if (double.IsNaN(_headerProps[colIdx].max) || value > _headerProps[colIdx].max)
				_headerProps[colIdx].max = value;
		}

		private void CheckNaN(int colIdx, double value)
		{
			if (!_headerProps[colIdx].isNaN && double.IsNaN(value))
				_headerProps[colIdx].isNaN = true;
		}

		private void CheckNeg(int colIdx, double value)
		{
			if (!_headerProps[colIdx].isNeg && value < 0)
				_headerProps[colIdx].isNeg = true;
		}

		private void CheckFraction(int rowIdx, int colIdx, string value)
		{
			// The row's array is created on its first fraction, sized for all columns.
			if (_fractions[rowIdx].Length == 0)
				_fractions[rowIdx] = new string[_headerProps.Count];
			_fractions[rowIdx][colIdx] = value;
		}

		private void CheckFractionLength(int colIdx, string value)
		{
			// Fraction digits are scaled to the longest length seen. With 1.5 then 2.25: "5" sets
			// length 1 and max 5; "25" raises the length to 2 and max to 50, and 25 stays below
			// it.
			if (_headerProps[colIdx].fractLength == 0 || value.Length > _headerProps[colIdx].fractLength)
			{
				// Rescales the max found so far to the new length, so it keeps the common scale.
				_headerProps[colIdx].fractMax *= (int) Math.Pow(10, value.Length - _headerProps[colIdx].fractLength);
				_headerProps[colIdx].fractLength = value.Length;
			}
		}

		private void CheckFractionMax(int colIdx, string value)
		{
			var targetLength = _headerProps[colIdx].fractLength;
			// Right-pads with zeros to the column length so digits compare on one scale: "5" at
			// length 2 becomes 50.
			while (value.Length < targetLength)
				value += 0;
			int fractInt;
			int.TryParse(value, out fractInt);
			if (_headerProps[colIdx].fractMax == 0 || fractInt > _headerProps[colIdx].fractMax)
				_headerProps[colIdx].fractMax = fractInt;
		}

		private void CountCapacity()
		{
			foreach (var colIdx in _measureIndices)
			{
				// Widths store the offset from min: values 3 to 10 give BitLength(7) = 3 bits. A
				// NaN adds one to max and also counted as 0 in min, so 3 to 10 with a NaN give
				// BitLength(11) = 4.
				if (_headerProps[colIdx].isNaN)
					_headerProps[colIdx].max += 1;
				_headerProps[colIdx].capacity = BitLength(_headerProps[colIdx].max - _headerProps[colIdx].min);
				// fractMax 50 needs 6 bits; a column without fractions gets 1 but writes none, as
				// its fractLength stays 0.
				_headerProps[colIdx].fractCapacity = BitLength(_headerProps[colIdx].fractMax);
			}
		}

		private void ComposeFileData()
		{
			var headerStr = ComposeHeader(_csv.header);
			var header = Ionic.Zlib.ZlibStream.CompressString(headerStr);
			ComposeData();
			var ms = new System.IO.MemoryStream();
			var writer = new EndianBinaryWriter(MiscUtil.Conversion.EndianBitConverter.Big, ms);
			// Layout: the 4-byte big-endian length of the compressed header, the header, then the
			// packed data.
			writer.Write(header.Length);
			writer.Write(header);
			writer.Write(_dataBytes.ToArray());
			_result = ms.ToArray();
		}

		private string ComposeHeader(List<Column> header)
		{
			var headerStr = "";
			for (var i = 0; i < header.Count; i++)
			{
				// One line per Column in Column order, the same order in which each row's values
				// are packed.
				headerStr += header[i].type == ColumnType.FACT ? ComposeMeasure(header[i], i) : ComposeHierarchy(header[i]);
				headerStr += Consts.NEW_LINE;
			}
			return headerStr;
		}

		private object ComposeMeasure(Column measure, int colIdx)
		{
			// Fields: "Measures", caption, 0, signed min, bit width including a sign bit when
			// negatives occur, NaN flag or empty, and for fractional columns F[length/width], all
			// joined by '|'.
			var parts = new List<string>();
			parts.Add("Measures");
			parts.Add(measure.caption);
			parts.Add(0.ToString());
			parts.Add(GetMeasureMin(colIdx));
			parts.Add((_headerProps[colIdx].capacity + (_headerProps[colIdx].isNeg ? 1 : 0)).ToString());
			parts.Add(_headerProps[colIdx].isNaN ? Consts.NAN : "");
			if (_headerProps[colIdx].fractLength > 0)
				parts.Add(Consts.FLOAT + "[" + _headerProps[colIdx].fractLength + "/" + _headerProps[colIdx].fractCapacity + "]");
			return string.Join(Consts.DELIMITER, parts);
		}

		private string GetMeasureMin(int colIdx)
		{
			var value = _headerProps[colIdx].min;
			var isNeg = _headerProps[colIdx].isNeg;
			// The sign is applied to min when any value is negative, so min 3 gives "-3" and min 0
			// gives "-0".
			return value == 0 ? (isNeg ? "-0" : "0") : (value*(isNeg ? -1 : 1)).ToString();
		}

		private string ComposeHierarchy(Column hierarchy)
		{
			var hierarchyParts = new string[4];
			hierarchyParts[0] = hierarchy.dimension;
			hierarchyParts[1] = ComposeHierarchyCaption(hierarchy);
			hierarchyParts[2] = ((int) ComposeHierarchyType(hierarchy)).ToString();
			hierarchyParts[3] = string.Join(Consts.DELIMITER, hierarchy.members);
			return string.Join(Consts.DELIMITER, hierarchyParts);
		}

		private string ComposeHierarchyCaption(Column hierarchy)
		{
			// LEVELS columns repeat their caption before the levels, as in Region:Region:City;
			// date hierarchies start directly with their parts, as in
			// Date:Date.Year:Date.Month:Date.Day.
			var caption = hierarchy.caption;
			if (hierarchy.levels.Count != 0)
			{
				if (hierarchy.type != ColumnType.HIERARCHICAL_DATE_OF_3 && hierarchy.type != ColumnType.HIERARCHICAL_DATE_OF_4)
				{
					caption = caption + Consts.LEVEL_DELIMITER + hierarchy.caption;
				}
				caption = caption + Consts.LEVEL_DELIMITER +
				          string.Join(Consts.LEVEL_DELIMITER, hierarchy.levels);
			}
			return caption;
		}

		/// <summary>
		/// Any column with levels is written as LEVELS (2), everything else, simple dates included,
		/// as STRING (1).
		/// </summary>
		private ColumnType ComposeHierarchyType(Column hierarchy)
		{
			if (hierarchy.levels.Count != 0)
			{
				return ColumnType.LEVELS;
			}
			return ColumnType.STRING;
		}

		private void ComposeData()
		{
			_dataBytes = new List<byte>();
			for (var i = 0; i < _csv.rows.Count; i++)
			{
				for (var j = 0; j < _csv.rows[i].Length; j++)
				{
					if (_csv.header[j].type == ColumnType.FACT)
					{
						WriteFact(i, j);
					}
					else
					{
						WriteTuple(i, j);
					}
				}
			}
			// Left-aligns the trailing partial byte, zero-padded, before appending it.
			_byte = (byte) (_byte << (8 - _bits));
			_dataBytes.Add(_byte);
		}

		private void WriteTuple(int rowIdx, int colIdx)
		{
			var length = _headerProps[colIdx].capacity;
			var value = (int) _csv.rows[rowIdx][colIdx];
			WriteBits(_dataBytes, value, length);
		}

		/// <summary>
		/// Emits the low length bits of value, least significant first, each shifted into _byte
		/// from the right, and appends the byte once it holds 8 bits. Higher bits of value are
		/// dropped.
		/// </summary>
		private void WriteBits(List<byte> bytes, int value, int length)
		{
			var currentBit = 0;
			for (var i = 0; i < length; i++)
			{
				currentBit = value & 1;
				value >>= 1;
				_byte <<= 1;
				_byte += (byte) currentBit;
				if (++_bits == 8)
				{
					bytes.Add(_byte);
					_byte = _bits = 0;
				}
			}
		}

		private void WriteFact(int rowIdx, int colIdx)
		{
			var length = _headerProps[colIdx].capacity;
			// NaN becomes int.MaxValue before the min offset; otherwise the magnitude is used,
			// with the sign as an extra top bit. With values -5 and 3 (min 3, width 2), -5 becomes
			// 5 - 3 = 2, plus 1 << 2 = 6, in 3 bits.
			var value = double.IsNaN(_csv.rows[rowIdx][colIdx]) ? int.MaxValue : (int) Math.Abs(_csv.rows[rowIdx][colIdx]);
			value -= (int) _headerProps[colIdx].min;
			if (_headerProps[colIdx].isNeg)
			{
				if (_csv.rows[rowIdx][colIdx] < 0)
					value += 1 << length;
				length++;
			}

			// Fraction bits go before the integer bits; a row without fraction digits for this
			// column writes 0.
			if (_headerProps[colIdx].fractLength > 0)
			{
				var fraction = 0;
				if (_fractions[rowIdx].Length != 0 && _fractions[rowIdx][colIdx] != null)
				{
					fraction = ComposeFraction(_fractions[rowIdx][colIdx],_headerProps[colIdx].fractLength);
				}
				var fractCapacity = _headerProps[colIdx].fractCapacity;
				WriteBits(_dataBytes, fraction, fractCapacity);
			}
			WriteBits(_dataBytes, value, length);
		}

		/// <summary>
		/// Pads to the column's fraction length, so "5" at length 2 gives 50.
		/// </summary>
		private int ComposeFraction(string fractionStr, int length)
		{
			while (fractionStr.Length < length)
				fractionStr += 0;
			int result;
			int.TryParse(fractionStr, out result);
			return result;
		}
	}

	/// <summary>
	/// min and max start at infinities so the first value replaces them; capacity and fractCapacity
	/// are bit widths.
	/// </summary>
	class ColumnProperties
	{
		public double min = double.PositiveInfinity;
		public double max = double.NegativeInfinity;
		public int capacity;
		public bool isNaN = false;
		public bool isNeg = false;
		public int fractLength = 0;
		public int fractMax = 0;
		public int fractCapacity = 0;
	}

	class Consts
	{
		public static string DELIMITER = "|";
		public static string LEVEL_DELIMITER = ":";
		public static string NAN = "N";
		public static string FLOAT = "F";
		public static string NEW_LINE = "\n";
	}
}
