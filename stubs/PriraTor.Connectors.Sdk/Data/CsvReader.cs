// Stand-in for the host SDK (PriraTor.Connectors.Sdk): reading CSV index files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Data
{
	/// <summary>
	/// A CSV file read whole. Fields are separated by commas; a quoted field may hold commas, line
	/// breaks and doubled quotes. Row 0 is the header when the file has one, and LineCount counts it.
	/// </summary>
	public class CsvReader
	{
		private readonly List<CsvLineData> _lines;

		private CsvReader(List<CsvLineData> lines)
		{
			_lines = lines;
		}

		public int LineCount => _lines.Count;

		public CsvLineData this[int row] => _lines[row];

		public static CsvReader Open(string path, bool hasHeader, bool skipBlankLines, bool trimSpaces, ILogger logger)
		{
			var records = Parse(File.ReadAllText(path));

			if (trimSpaces)
			{
				records = records.Select(record => record.Select(value => value.Trim()).ToList()).ToList();
			}

			if (skipBlankLines)
			{
				records = records.Where(record => record.Any(value => !string.IsNullOrWhiteSpace(value))).ToList();
			}

			Dictionary<string, int> columns = null;
			if (hasHeader && records.Count > 0)
			{
				columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
				for (int index = 0; index < records[0].Count; index++)
				{
					var name = records[0][index].Trim();
					if (!columns.ContainsKey(name))
					{
						columns.Add(name, index);
					}
				}
			}

			logger?.LogDebugMessage(LogLevel.Debug, "Read {0} line(s) from CSV file '{1}'", records.Count, path);
			return new CsvReader(records.Select(record => new CsvLineData(record, columns)).ToList());
		}

		private static List<List<string>> Parse(string text)
		{
			var records = new List<List<string>>();
			var record = new List<string>();
			var field = new StringBuilder();
			bool quoted = false;
			int index = 0;

			while (index < text.Length)
			{
				char c = text[index++];

				if (quoted)
				{
					if (c != '"')
					{
						field.Append(c);
					}
					else if (index < text.Length && text[index] == '"')
					{
						field.Append('"');
						index++;
					}
					else
					{
						quoted = false;
					}
				}
				else if (c == '"')
				{
					quoted = true;
				}
				else if (c == ',')
				{
					record.Add(field.ToString());
					field.Clear();
				}
				else if (c == '\r' || c == '\n')
				{
					if (c == '\r' && index < text.Length && text[index] == '\n')
					{
						index++;
					}

					record.Add(field.ToString());
					records.Add(record);
					record = new List<string>();
					field.Clear();
				}
				else
				{
					field.Append(c);
				}
			}

			if (field.Length > 0 || record.Count > 0)
			{
				record.Add(field.ToString());
				records.Add(record);
			}

			return records;
		}
	}

	/// <summary>
	/// One row of a CSV file.
	/// </summary>
	public class CsvLineData
	{
		private readonly List<string> _values;
		private readonly Dictionary<string, int> _columns;

		internal CsvLineData(List<string> values, Dictionary<string, int> columns)
		{
			_values = values;
			_columns = columns;
		}

		/// <summary>
		/// The cell under the named header column (ignoring case); "" when the row is shorter. A
		/// column the header does not name throws an ArgumentException.
		/// </summary>
		public string GetColumnValue(string column_name)
		{
			if (_columns == null || column_name == null || !_columns.TryGetValue(column_name.Trim(), out int index))
			{
				throw new ArgumentException($"The CSV file has no column '{column_name}'");
			}

			return index < _values.Count ? _values[index] : "";
		}
	}
}
