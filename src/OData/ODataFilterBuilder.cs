/*
 * Builds the text of an OData $filter option by appending tokens to one private buffer in the
 * order the caller writes them. Callers write groups, property names, operators and typed
 * literals, or use the comparison and string-function helpers, then read Text. Nothing separates
 * or checks the tokens, so the expression is only valid if the calls come in a valid order.
 */
using System;
using System.Globalization;
using System.Text;

namespace PriraTor.Connectors.MyobAccountRight.OData
{
#pragma warning disable 1591
	class ODataFilterBuilder
	{
		public void WriteStartGroup()
		{
			_stringBuilder.Append("(");
		}

		public void WriteEndGroup()
		{
			_stringBuilder.Append(")");
		}

		/// <summary>
		/// Each keyword is padded with spaces so it can sit between a property name and a value. An
		/// enum value that is not in the switch appends nothing.
		/// </summary>
		public void WriteLogicalOperator(LogicalOperators logical_operator)
		{
			switch (logical_operator)
			{
				case LogicalOperators.And:
					_stringBuilder.Append(" and ");
					break;

				case LogicalOperators.Equal:
					_stringBuilder.Append(" eq ");
					break;

				case LogicalOperators.GreaterThan:
					_stringBuilder.Append(" gt ");
					break;

				case LogicalOperators.GreaterThanOrEqual:
					_stringBuilder.Append(" ge ");
					break;

				case LogicalOperators.LessThan:
					_stringBuilder.Append(" lt ");
					break;

				case LogicalOperators.LessThanOrEqual:
					_stringBuilder.Append(" le ");
					break;

				case LogicalOperators.Not:
					_stringBuilder.Append(" not ");
					break;

				case LogicalOperators.NotEqual:
					_stringBuilder.Append(" ne ");
					break;

				case LogicalOperators.Or:
					_stringBuilder.Append(" or ");
					break;
			}
		}

		public void WritePropertyName(string property_name)
		{
			_stringBuilder.Append(property_name);
		}

		public void WriteNull()
		{
			_stringBuilder.Append("null");
		}

		/// <summary>
		/// Picks the typed overload below from the runtime type. Null writes the null literal, and
		/// any other type, such as float or short, throws ArgumentException.
		/// </summary>
		public void WriteValue(object value)
		{
			if (value == null)
			{
				WriteNull();
			}
			else if (value is bool)
			{
				WriteValue((bool)value);
			}
			else if (value is DateTime)
			{
				WriteValue((DateTime)value);
			}
			else if (value is decimal)
			{
				WriteValue((decimal)value);
			}
			else if (value is double)
			{
				WriteValue((double)value);
			}
			else if (value is Guid)
			{
				WriteValue((Guid)value);
			}
			else if (value is int)
			{
				WriteValue((int)value);
			}
			else if (value is long)
			{
				WriteValue((long)value);
			}
			else if (value is string)
			{
				WriteValue((string)value);
			}
			else
			{
				throw new ArgumentException("Invalid value type '" + value.GetType().Name + "'");
			}
		}

		/// <summary>
		/// Single quotes are doubled inside the quoted literal, so O'Brien becomes 'O''Brien'. A
		/// null string has to come through WriteValue(object), which writes null instead.
		/// </summary>
		public void WriteValue(string value)
		{
			var escaped_value = value.Replace("'", "''");
			_stringBuilder.Append("'" + escaped_value + "'");
		}

		public void WriteValue(bool value)
		{
			_stringBuilder.Append(value ? "true" : "false");
		}

		public void WriteValue(Guid value)
		{
			// The D format writes the hyphenated 36-character form inside guid'...'.
			_stringBuilder.Append("guid'" + value.ToString("D") + "'");
		}

		public void WriteValue(int value)
		{
			_stringBuilder.Append(value);
		}

		public void WriteValue(long value)
		{
			_stringBuilder.Append(value);
		}

		public void WriteValue(decimal value)
		{
			// The M and d suffixes mark decimal and double literals: 12.5m becomes 12.5M, with a
			// point whatever the machine's culture.
			_stringBuilder.Append(value.ToString(CultureInfo.InvariantCulture) + "M");
		}

		public void WriteValue(double value)
		{
			_stringBuilder.Append(value.ToString(CultureInfo.InvariantCulture) + "d");
		}

		/// <summary>
		/// Only the date, hours and minutes are written, so seconds and fractions are dropped and
		/// no time zone is added.
		/// </summary>
		public void WriteValue(DateTime value)
		{
			_stringBuilder.Append("datetime'" + value.ToString("yyyy-MM-ddTHH:mm") + "'");
		}

		/// <summary>
		/// Writes one comparison such as Name eq 'Smith'. The value goes through the type dispatch
		/// above, so its type decides how the literal is written.
		/// </summary>
		public void WritePropertyComparison(string property_name, LogicalOperators @operator, object value)
		{
			WritePropertyName(property_name);
			WriteLogicalOperator(@operator);
			WriteValue(value);
		}

		/// <summary>
		/// The value is quote-escaped in the same way as string literals. A null value yields empty
		/// quotes, because null concatenates as an empty string.
		/// </summary>
		public void WriteStartsWith(string property_name, string value)
		{
			_stringBuilder.Append("startswith(" + property_name + ", '" + value?.Replace("'", "''") + "')");
		}

		public void WriteEndsWith(string property_name, string value)
		{
			_stringBuilder.Append("endswith(" + property_name + ", '" + value?.Replace("'", "''") + "')");
		}

		/// <summary>
		/// Unlike startswith and endswith, substringof takes the searched-for value first and the
		/// property second.
		/// </summary>
		public void WriteSubstringOf(string property_name, string value)
		{
			_stringBuilder.Append("substringof('" + value?.Replace("'", "''") + "', " + property_name + ")");
		}

		public void Write(string raw_text)
		{
			_stringBuilder.Append(raw_text);
		}

		/// <summary>
		/// An empty buffer yields an empty string, so ODataQueryBuilder drops the filter part
		/// rather than sending a bare $filter=.
		/// </summary>
		public string Text
		{
			get
			{
				if (_stringBuilder.Length > 0)
				{
					return "$filter=" + _stringBuilder.ToString();
				}
				return "";
			}
		}

		/// <summary>
		/// These return expressions such as tolower(Name) instead of appending them, so they can be
		/// passed as the property name to the writers above.
		/// </summary>
		public static string WritePropertyToLower(string property_name)
		{
			return string.Format("tolower(" + property_name + ")");
		}

		public static string WritePropertyToUpper(string property_name)
		{
			return string.Format("toupper({0})", property_name);
		}

		private readonly StringBuilder _stringBuilder = new StringBuilder();
	}
}
