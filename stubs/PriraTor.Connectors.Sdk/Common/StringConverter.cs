// Stand-in for the host SDK (PriraTor.Connectors.Sdk): text to value conversions for upload fields.
using System;
using System.Globalization;
using System.Linq;

namespace PriraTor.Connectors.Sdk.Common
{
	/// <summary>
	/// Each conversion tries the current culture first, then the invariant one, and throws a
	/// FormatException for text it cannot read.
	/// </summary>
	public static class StringConverter
	{
		private static readonly CultureInfo[] _cultures = { CultureInfo.CurrentCulture, CultureInfo.InvariantCulture };

		public static Guid ConvertToGuid(this string text)
		{
			if (Guid.TryParse(text?.Trim(), out Guid value))
			{
				return value;
			}

			throw Unreadable(text, "GUID");
		}

		/// <summary>
		/// Empty text is false; yes/no, y/n, true/false, t/f, on/off and 1/0 are read in any case.
		/// </summary>
		public static bool ConvertToBoolean(this string text)
		{
			if (string.IsNullOrWhiteSpace(text))
			{
				return false;
			}

			switch (text.Trim().ToLowerInvariant())
			{
				case "true":
				case "t":
				case "yes":
				case "y":
				case "on":
				case "1":
					return true;

				case "false":
				case "f":
				case "no":
				case "n":
				case "off":
				case "0":
					return false;
			}

			throw Unreadable(text, "Boolean");
		}

		public static DateTime ConvertToDate(this string text)
		{
			foreach (var culture in _cultures)
			{
				if (DateTime.TryParse(text?.Trim(), culture, DateTimeStyles.AllowWhiteSpaces, out DateTime value))
				{
					return value;
				}
			}

			throw Unreadable(text, "Date");
		}

		/// <summary>
		/// Accepts any currency symbol, thousands separators and a sign or parentheses, e.g. "$1,234.50".
		/// </summary>
		public static decimal ConvertToCurrency(this string text)
		{
			var digits = new string((text ?? "").Where(c => char.GetUnicodeCategory(c) != UnicodeCategory.CurrencySymbol).ToArray());

			foreach (var culture in _cultures)
			{
				if (decimal.TryParse(digits.Trim(), NumberStyles.Currency & ~NumberStyles.AllowCurrencySymbol, culture, out decimal value))
				{
					return value;
				}
			}

			throw Unreadable(text, "Currency");
		}

		public static decimal ConvertToDecimal(this string text)
		{
			foreach (var culture in _cultures)
			{
				if (decimal.TryParse(text?.Trim(), NumberStyles.Number | NumberStyles.AllowExponent, culture, out decimal value))
				{
					return value;
				}
			}

			throw Unreadable(text, "Decimal");
		}

		/// <summary>
		/// A fractional value is truncated, so "2.9" gives 2.
		/// </summary>
		public static int ConvertToInteger(this string text)
		{
			return decimal.ToInt32(decimal.Truncate(ConvertToDecimal(text)));
		}

		/// <summary>
		/// Never throws: null, empty or unreadable text gives default_value.
		/// </summary>
		public static int ForceConvertToInteger(string text, int default_value)
		{
			try
			{
				return ConvertToInteger(text);
			}
			catch (Exception)
			{
				return default_value;
			}
		}

		private static FormatException Unreadable(string text, string type_name)
		{
			return new FormatException($"'{text}' cannot be read as a {type_name} value");
		}
	}
}
