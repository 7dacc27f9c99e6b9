// Stand-in for the host SDK (PriraTor.Connectors.Sdk): ordering of names with embedded numbers.
using System;
using System.Collections.Generic;

namespace PriraTor.Connectors.Sdk.Common
{
	/// <summary>
	/// Compares runs of digits by value and other text ignoring case, so "Line[2]" comes before
	/// "Line[10]" and "Item 2" before "Item 10".
	/// </summary>
	public class NaturalComparer : IComparer<string>
	{
		public int Compare(string x, string y)
		{
			if (x == null || y == null)
			{
				return x == null ? (y == null ? 0 : -1) : 1;
			}

			int index_x = 0;
			int index_y = 0;

			while (index_x < x.Length && index_y < y.Length)
			{
				var chunk_x = NextChunk(x, ref index_x);
				var chunk_y = NextChunk(y, ref index_y);

				int result;
				if (char.IsDigit(chunk_x[0]) && char.IsDigit(chunk_y[0]))
				{
					var digits_x = chunk_x.TrimStart('0');
					var digits_y = chunk_y.TrimStart('0');
					result = digits_x.Length != digits_y.Length
						? digits_x.Length.CompareTo(digits_y.Length)
						: string.CompareOrdinal(digits_x, digits_y);
				}
				else
				{
					result = string.Compare(chunk_x, chunk_y, StringComparison.OrdinalIgnoreCase);
				}

				if (result != 0)
				{
					return result;
				}
			}

			var remaining = (x.Length - index_x).CompareTo(y.Length - index_y);
			return remaining != 0 ? remaining : string.CompareOrdinal(x, y);
		}

		private static string NextChunk(string text, ref int index)
		{
			int start = index;
			bool digits = char.IsDigit(text[index]);

			while (index < text.Length && char.IsDigit(text[index]) == digits)
			{
				index++;
			}

			return text.Substring(start, index - start);
		}
	}
}
