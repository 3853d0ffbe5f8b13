/*
 * Parses CSV text into numeric rows plus per-column metadata for the packer. The first line is the
 * header: its prefixes, or else the value beneath it in the second line, decide each column's
 * type, and each header entry becomes one or more Column records that point at a source field
 * through valueIdx. Each later non-empty line then becomes a double array with one slot per
 * Column. Facts keep their number, while text, dates and level chains become 1-based member
 * indices assigned in first-seen order. The reader's fields hold state for one Read call, and each
 * Read starts a new result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Obrevik
{
	class CSVReader
	{
		public static char FIELD_ENCLOSURE_TOKEN = '"';
		public static char RECORDSET_DELIMITER = '\n';
		CSVReaderResult _result;
		private char _fieldSeparator;
		/// <summary>
		/// One dictionary per Column, mapping a member key to its 1-based index; it mirrors
		/// Column.members, where the member with index n sits at position n-1.
		/// </summary>
		private List<Dictionary<string, int>> _members;

		public CSVReaderResult Read(string data)
		{
			// Lines keep any trailing '\r'; SplitRow and ParseDataRow trim it away.
			return Read(data.Split(RECORDSET_DELIMITER));
		}

		public CSVReaderResult Read(string[] data)
		{
			_result = new CSVReaderResult();
			// Needs at least two lines: the header, and a first data row used to infer the types
			// of unprefixed columns. That row is still parsed as data afterwards.
			ParseHeader(data[0], data[1]);
			ParseData(data);
			return _result;
		}

		private void ParseHeader(string headerStr, string rowStr)
		{
			// The separator is chosen from the header line alone and then used for every row.
			_fieldSeparator = ChooseSeparator(headerStr);
			const string whitespaceRegex = "^\\s+|\\s+$";
			var header = SplitRow(headerStr);
			var row = SplitRow(rowStr);
			for (var i = 0; i < header.Length; i++)
			{
				var column = System.Text.RegularExpressions.Regex.Replace(header[i], whitespaceRegex, "");
				// An unprefixed header entry beyond the sample row's width is inferred from an
				// empty value, which gives STRING.
				ParseHeaderColumn(column, i < row.Length ? row[i] : "");
			}
		}

		private void ParseHeaderColumn(string column, string value)
		{
			var newIndex = 0;
			var type = GetColumnType(column, value);
			var caption = GetColumnCaption(column);
			// A caption such as "Region:City" adds no Column; it turns the existing "Region"
			// column into a LEVELS column and appends "City" as its next level.
			if (type == ColumnType.LEVELS)
			{
				AddColumnLevels(caption);
			}
			else if (type == ColumnType.SIMPLE_DATE_OF_3)
			{
				// The three simple date parts share one source field and one dimension named after
				// the caption, and each Column keeps one part through its dateType.
				var valueIdx = GetValueIndex();
				AddColumn(caption + ".Year", type, valueIdx, caption, DateType.YEAR);
				AddColumn(caption + ".Month", type, valueIdx, caption, DateType.MONTH);
				AddColumn(caption + ".Day", type, valueIdx, caption, DateType.DAY);
			}
			else
			{
				newIndex = AddColumn(caption, type);
			}
			// Hierarchical dates stay a single Column. The level names are only recorded here,
			// while ParseDataRow encodes the whole date chain into that one value.
			if (type == ColumnType.HIERARCHICAL_DATE_OF_3)
			{
				_result.header[newIndex].levels.Add(caption + ".Year");
				_result.header[newIndex].levels.Add(caption + ".Month");
				_result.header[newIndex].levels.Add(caption + ".Day");
			}
			else if (type == ColumnType.HIERARCHICAL_DATE_OF_4)
			{
				_result.header[newIndex].levels.Add(caption + ".Year");
				_result.header[newIndex].levels.Add(caption + ".Quarter");
				_result.header[newIndex].levels.Add(caption + ".Month");
				_result.header[newIndex].levels.Add(caption + ".Day");
			}
		}

		/// <summary>
		/// Returns the new Column's index. Without an explicit valueIdx the column reads the next
		/// unused source field.
		/// </summary>
		private int AddColumn(string caption, ColumnType type, int valueIdx = -1, string dimension = "", DateType dateType = DateType.NONE)
		{
			_result.header.Add(new Column
			{
				dimension = dimension != "" ? dimension : caption,
				caption = caption,
				type = type,
				valueIdx = valueIdx > -1 ? valueIdx : GetValueIndex()
			});
			if (dateType != DateType.NONE)
			{
				_result.header.Last().dateType = dateType;
			}
			return _result.header.Count - 1;
		}

		/// <summary>
		/// Gives the source field after those used by the last Column. A LEVELS column owns its own
		/// field plus one per level, so header "Region,Region:City,Sales" gives Region 0 and Sales
		/// 0+1+1 = 2. Levels are counted only for the last Column, so the offset matches the row
		/// when level fields directly follow their parent. The three simple date columns share a
		/// field, so the column after them advances by one.
		/// </summary>
		private int GetValueIndex()
		{
			var lastColumn = _result.header.Count > 0 ? _result.header.Last() : null;
			return lastColumn == null ? 0 : lastColumn.valueIdx + (lastColumn.type == ColumnType.LEVELS ? lastColumn.levels.Count : 0) + 1;
		}

		private void AddColumnLevels(string caption)
		{
			var parts = caption.Split(':');
			var hierarchyIdx = GetHierarchyIndex(parts[0]);
			_result.header[hierarchyIdx].type = ColumnType.LEVELS;
			_result.header[hierarchyIdx].levels.Add(parts.Last());
		}

		private int GetHierarchyIndex(string caption)
		{
			for (var i = 0; i < _result.header.Count; i++)
			{
				if (_result.header[i].caption == caption) return i;
			}
			return -1;
		}

		/// <summary>
		/// Strips the type prefix: one character for "-" or "+", two for "d+" in either case, three
		/// for "D4+".
		/// </summary>
		private string GetColumnCaption(string column)
		{
			if (column.IndexOf("-") == 0 || column.IndexOf("+") == 0)
			{
				return column.Substring(1);
			}
			if (column.ToLower().IndexOf("d+") == 0)
			{
				return column.Substring(2);
			}
			if (column.IndexOf("D4+") == 0)
			{
				return column.Substring(3);
			}
			return column;
		}

		/// <summary>
		/// Any ':' wins over the prefixes, and prefixes are checked before inference. Without a
		/// prefix the sample value decides: a number parsed with the current culture gives FACT,
		/// else a parsable date gives SIMPLE_DATE_OF_3, else STRING; an empty sample gives STRING.
		/// </summary>
		private ColumnType GetColumnType(string column, string value)
		{
			if (column.IndexOf(":") > -1)
			{
				return ColumnType.LEVELS;
			}
			if (column.IndexOf("+") == 0)
			{
				return ColumnType.STRING;
			}
			if (column.IndexOf("d+") == 0)
			{
				return ColumnType.SIMPLE_DATE_OF_3;
			}
			if (column.IndexOf("D+") == 0)
			{
				return ColumnType.HIERARCHICAL_DATE_OF_3;
			}
			if (column.IndexOf("D4+") == 0)
			{
				return ColumnType.HIERARCHICAL_DATE_OF_4;
			}
			if (column.IndexOf("-") == 0)
			{
				return ColumnType.FACT;
			}
			double result;
			if (!double.TryParse(value, out result))
			{
				DateTime date;
				return DateTime.TryParse(value, out date) ? ColumnType.SIMPLE_DATE_OF_3 : ColumnType.STRING;
			}
			return (value == "") ? ColumnType.STRING : ColumnType.FACT;
		}

		private void ParseData(string[] data)
		{
			_result.rows = new List<double[]>();
			_members = new List<Dictionary<string, int>>();
			for (var i = 0; i < _result.header.Count; i++)
			{
				_members.Add(new Dictionary<string, int>());
			}
			// Index 0 is the header, so data rows start at 1.
			for (var i = 1; i < data.Length; i++)
			{
				ParseDataRow(data[i]);
			}
		}

		private void ParseDataRow(string rowStr)
		{
			// Trimming drops a trailing '\r', and blank lines, such as one after a final newline,
			// produce no row.
			rowStr = rowStr.Trim();
			if (rowStr.Length <= 0) return;
			// Sized by Column, not by source field: level fields and the three simple date parts
			// are reached through valueIdx.
			var value = new double[_result.header.Count];
			var row = SplitRow(rowStr);
			var idx = 0;
			for (var i = 0; i < value.Length; i++)
			{
				idx = _result.header[i].valueIdx;
				// Fields missing at the end of a short row are read as empty.
				var str = idx < row.Length ? row[idx] : "";
				if (_result.header[i].type == ColumnType.STRING)
				{
					value[i] = AddMember(str, i);
				}
				else if (_result.header[i].type == ColumnType.LEVELS)
				{
					value[i] = AddMembersByLevel(row, idx, i);
				}
				else if (_result.header[i].type == ColumnType.SIMPLE_DATE_OF_3)
				{
					value[i] = AddDateMember(str, i);
				}
				else if (_result.header[i].type == ColumnType.HIERARCHICAL_DATE_OF_3)
				{
					value[i] = AddDateOfThree(str, i);
				}
				else if (_result.header[i].type == ColumnType.HIERARCHICAL_DATE_OF_4)
				{
					value[i] = AddDateOfFour(str, i);
				}
				else
				{
					value[i] = AddFact(str);
				}
			}
			_result.rows.Add(value);
		}

		/// <summary>
		/// Commas become decimal points and parsing is culture-invariant, so "1,5" yields 1.5;
		/// empty or unparsable text yields NaN.
		/// </summary>
		private double AddFact(string fact)
		{
			fact = fact.Trim();
			fact = fact.Replace(',', '.');
			double result;
			if (!double.TryParse(fact, NumberStyles.Float, CultureInfo.InvariantCulture, out result) || fact == "")
			{
				return double.NaN;
			}
			return result;
		}

		/// <summary>
		/// Each date part becomes a member keyed by its label, '~' and the parent member's position
		/// in members (idx - 1), starting from -1, so equal months under different years stay
		/// distinct. For 2021-03-15 in a new column: "2021~-1" gets 1, "Quarter 1~0" gets 2,
		/// "March~1" gets 3, "15~2" gets 4, and 4 is returned. An unparsable date returns 0.
		/// </summary>
		private int AddDateOfFour(string value, int colIdx)
		{
			var idx = 0;
			DateTime date;
			if (DateTime.TryParse(value, out date))
			{
				var year = date.Year;
				var quarter = Labels.QUARTER_LABELS[(int) Math.Floor((date.Month - 1)/(double)3)];
				var month = Labels.MONTHS_LABELS[date.Month - 1];
				var day = date.Day;
				var key = year + "~" + (idx - 1);
				idx = AddMember(key, colIdx);
				key = quarter + "~" + (idx - 1);
				idx = AddMember(key, colIdx);
				key = month + "~" + (idx - 1);
				idx = AddMember(key, colIdx);
				key = day + "~" + (idx - 1);
				idx = AddMember(key, colIdx);
			}
			return idx;
		}

		/// <summary>
		/// Builds the same chain as AddDateOfFour without the quarter and with short month labels,
		/// returning the day member's index, or 0 for an unparsable date.
		/// </summary>
		private int AddDateOfThree(string value, int colIdx)
		{
			var idx = 0;
			DateTime date;
			if (DateTime.TryParse(value, out date))
			{
				var year = date.Year;
				var month = Labels.MONTHS_LABELS_SHORT[date.Month - 1];
				var day = date.Day;
				var key = year + "~" + (idx - 1);
				idx = AddMember(key, colIdx);
				key = month + "~" + (idx - 1);
				idx = AddMember(key, colIdx);
				key = day + "~" + (idx - 1);
				idx = AddMember(key, colIdx);
			}
			return idx;
		}

		/// <summary>
		/// Each of the three sibling columns keeps only its own part; a value that does not parse
		/// as a date is stored as its own text.
		/// </summary>
		private double AddDateMember(string value, int colIdx)
		{
			DateTime date;
			if (DateTime.TryParse(value, out date))
			{
				if (_result.header[colIdx].dateType == DateType.YEAR)
				{
					value = date.Year.ToString();
				}
				else if (_result.header[colIdx].dateType == DateType.MONTH)
				{
					value = Labels.MONTHS_LABELS_SHORT[date.Month - 1];
				}
				else if (_result.header[colIdx].dateType == DateType.DAY)
				{
					value = date.Day.ToString();
				}
			}
			return AddMember(value, colIdx);
		}

		/// <summary>
		/// Keys each field by its parent's position, as the date chains do, and returns the index
		/// of the deepest member.
		/// </summary>
		private double AddMembersByLevel(string[] values, int valueIdx, int colIdx)
		{
			var lastIdx = 0;
			var key = "";
			// Reads levels.Count+1 consecutive fields, starting from the parent field. A missing
			// field counts as empty, as in ParseDataRow.
			for (int i = valueIdx, count = valueIdx + _result.header[colIdx].levels.Count + 1; i < count; i++)
			{
				key = (i < values.Length ? values[i] : "") + "~" + (lastIdx - 1);
				if (_members[colIdx].ContainsKey(key))
				{
					lastIdx = _members[colIdx][key];
				}
				else
				{
					lastIdx = _members[colIdx].Count + 1;
					_members[colIdx].Add(key, lastIdx);
					_result.header[colIdx].members.Add(key);
				}
			}
			return lastIdx;
		}

		/// <summary>
		/// Returns a 1-based index in first-seen order. Text is trimmed first, so " a" and "a"
		/// match, and an empty value still becomes a member.
		/// </summary>
		private int AddMember(string member, int colIdx)
		{
			member = member.Trim();
			var idx = 1;
			if (_members[colIdx].ContainsKey(member))
			{
				idx = _members[colIdx][member];
			}
			else
			{
				idx = _members[colIdx].Count + 1;
				_members[colIdx].Add(member, idx);
				_result.header[colIdx].members.Add(member);
			}
			return idx;
		}

		/// <summary>
		/// Compares piece counts, so ties, including a line with neither character, pick ';':
		/// "a,b;c" splits into 2 and 2 pieces and gives ';'.
		/// </summary>
		private char ChooseSeparator(string row)
		{
			var commaCount = row.Split(',').Length;
			var semicolonCount = row.Split(';').Length;
			return commaCount <= semicolonCount ? ';' : ',';
		}

		/// <summary>
		/// Quotes toggle enclosure so a separator inside them is kept, and a doubled quote keeps
		/// one: the field "a""b" yields a"b. Each field is trimmed and loses one pair of
		/// surrounding quotes.
		/// </summary>
		private string[] SplitRow(string rowStr)
		{
			if (string.IsNullOrEmpty(rowStr)) return new string[] { };
			var column = "";
			var enclosure = false;
			var escape = false;
			var row = new List<string>();
			for (int i = 0, count = rowStr.Length; i < count; i++)
			{
				var token = rowStr[i];
				// The last character is always appended to the current field before it closes,
				// even when it is the separator; the check after the loop handles that case.
				if (i == count - 1 || token == _fieldSeparator && !enclosure)
				{
					if (i == count - 1)
						column += token;
					column = column.Trim();
					if (column.Length > 0 && column.First() == FIELD_ENCLOSURE_TOKEN && column.Last() == FIELD_ENCLOSURE_TOKEN)
					{
						column = column.Substring(1, column.Length - 2);
					}
					escape = false;
					enclosure = false;
					row.Add(column);
					column = "";
				}
				else if (token == FIELD_ENCLOSURE_TOKEN)
				{
					if (!escape)
					{
						column += token;
					}
					enclosure = !enclosure;
					escape = true;
				}
				else
				{
					column += token;
					escape = false;
				}
			}
			// "a,b," ends with "b," as its last field, which this splits into "b" and an empty
			// field.
			var last = row.Last();
			if (last.Length > 0 && last.Last() == _fieldSeparator)
			{
				row[row.Count - 1] = last.Substring(0, last.Length - 1);
				row.Add("");
			}
			return row.ToArray();
		}
	}

	/// <summary>
	/// One Column per encoded column and one value array per data row, aligned with header.
	/// </summary>
	class CSVReaderResult
	{
		public List<Column> header;
		public List<double[]> rows;

		public CSVReaderResult()
		{
			header = new List<Column>();
			rows = new List<double[]>();
		}
	}

	/// <summary>
	/// valueIdx is the source field read; members lists distinct keys so that index n sits at
	/// position n-1; levels names the child levels; dateType selects the part a simple date column
	/// keeps.
	/// </summary>
	class Column
	{
		public string dimension;
		public string caption;
		public ColumnType type;
		public int valueIdx;
		public List<string> members;
		public List<string> levels;
		public DateType dateType;

		public Column()
		{
			members = new List<string>();
			levels = new List<string>();
		}
	}

	enum ColumnType
	{
		FACT,
		STRING,
		LEVELS,
		SIMPLE_DATE_OF_3,
		HIERARCHICAL_DATE_OF_3,
		HIERARCHICAL_DATE_OF_4
	}

	enum DateType
	{
		NONE,
		YEAR,
		MONTH,
		DAY
	}

	/// <summary>
	/// Month tables are indexed by month - 1 and quarters by (month - 1) / 3, so July maps to
	/// "Quarter 3".
	/// </summary>
	class Labels
	{
		public static string[] QUARTER_LABELS = { "Quarter 1", "Quarter 2", "Quarter 3", "Quarter 4" };
		public static string[] MONTHS_LABELS = { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };
		public static string[] MONTHS_LABELS_SHORT = { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };

		public Labels()
		{
		}
	}
}
