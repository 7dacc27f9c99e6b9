// Stand-in for LinqToQuerystring: the OData v3 $filter grammar, parsed and checked against the item type.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LinqToQuerystring
{
	/// <summary>
	/// Grammar (lowest precedence first): or; and; not; comparison (eq ne gt ge lt le); primary: ( … ),
	/// substringof/startswith/endswith/tolower/toupper(…), literal ('text' with '' escapes, 12, 12.5M, 1.5d, 7L,
	/// true, false, null, guid'…', datetime'…'), or a property path with '/' (BuyingDetails/ABN).
	/// A comparison through a null part of a path is false; it never throws.
	/// </summary>
	internal sealed class FilterParser
	{
		private enum Kind { Word, Text, Number, Typed, Open, Close, Comma, End }

		private sealed class Token
		{
			public Kind Kind;
			public string Text;
			public object Value;
			public int Position;
		}

		private abstract class Node
		{
			public Type Type;
			public abstract object Eval(object item);
		}

		private sealed class Literal : Node
		{
			public object Value;
			public Literal(object value, Type type) { Value = value; Type = type; }
			public override object Eval(object item) => Value;
		}

		private sealed class PathNode : Node
		{
			public PropertyPath Path;
			public PathNode(PropertyPath path) { Path = path; Type = path.Type; }
			public override object Eval(object item) => Path.Get(item);
		}

		private sealed class Lambda : Node
		{
			public Func<object, object> Body;
			public Lambda(Type type, Func<object, object> body) { Type = type; Body = body; }
			public override object Eval(object item) => Body(item);
		}

		private readonly List<Token> _tokens;
		private readonly Type _item_type;
		private readonly string _text;
		private int _index;

		private FilterParser(string text, Type item_type)
		{
			_text = text;
			_item_type = item_type;
			_tokens = Tokenize(text);
		}

		public static Func<object, bool> Parse(string text, Type item_type)
		{
			var parser = new FilterParser(text, item_type);
			var node = parser.ParseOr();
			if (parser.Peek.Kind != Kind.End)
				throw parser.Error($"unexpected '{parser.Peek.Text}'");
			RequireBoolean(node, "$filter");
			// The filter runs as delegates over each object rather than as a LINQ expression tree,
			// as LinqToQuerystring builds, so no query provider can translate it and it always
			// runs in memory.
			return item => IsTrue(node.Eval(item));
		}

		private Token Peek => _tokens[_index];

		private Token Next() => _tokens[_index++];

		private bool TakeWord(string word)
		{
			if (Peek.Kind == Kind.Word && Peek.Text == word)
			{
				_index++;
				return true;
			}
			return false;
		}

		private FormatException Error(string message)
		{
			return new FormatException($"Invalid $filter '{_text}': {message} at position {Peek.Position}");
		}

		private Node ParseOr()
		{
			var left = ParseAnd();
			while (TakeWord("or"))
			{
				var l = left;
				var r = ParseAnd();
				RequireBoolean(l, "or");
				RequireBoolean(r, "or");
				left = new Lambda(typeof(bool), item => IsTrue(l.Eval(item)) || IsTrue(r.Eval(item)));
			}
			return left;
		}

		private Node ParseAnd()
		{
			var left = ParseNot();
			while (TakeWord("and"))
			{
				var l = left;
				var r = ParseNot();
				RequireBoolean(l, "and");
				RequireBoolean(r, "and");
				left = new Lambda(typeof(bool), item => IsTrue(l.Eval(item)) && IsTrue(r.Eval(item)));
			}
			return left;
		}

		private Node ParseNot()
		{
			if (TakeWord("not"))
			{
				var operand = ParseNot();
				RequireBoolean(operand, "not");
				return new Lambda(typeof(bool), item => !IsTrue(operand.Eval(item)));
			}
			return ParseComparison();
		}

		private static readonly string[] Comparisons = { "eq", "ne", "gt", "ge", "lt", "le" };

		private Node ParseComparison()
		{
			var left = ParsePrimary();
			if (Peek.Kind != Kind.Word || Array.IndexOf(Comparisons, Peek.Text) < 0)
				return left;

			string op = Next().Text;
			var right = ParsePrimary();
			left = Coerce(left, right);
			right = Coerce(right, left);
			CheckComparable(left, right, op);

			return new Lambda(typeof(bool), item => Compare(op, left.Eval(item), right.Eval(item)));
		}

		private Node ParsePrimary()
		{
			var token = Next();
			switch (token.Kind)
			{
				case Kind.Open:
					var inner = ParseOr();
					if (Next().Kind != Kind.Close)
					{
						_index--;
						throw Error("')' expected");
					}
					return inner;
				case Kind.Text:
					return new Literal(token.Value, typeof(string));
				case Kind.Number:
				case Kind.Typed:
					return new Literal(token.Value, token.Value.GetType());
				case Kind.Word:
					switch (token.Text)
					{
						case "true": return new Literal(true, typeof(bool));
						case "false": return new Literal(false, typeof(bool));
						case "null": return new Literal(null, null);
					}
					if (Array.IndexOf(Comparisons, token.Text) >= 0 || token.Text == "and" || token.Text == "or" || token.Text == "not")
					{
						_index--;
						throw Error($"a value was expected before '{token.Text}'");
					}
					if (Peek.Kind == Kind.Open)
						return ParseCall(token);
					try
					{
						return new PathNode(PropertyPath.Resolve(_item_type, token.Text));
					}
					catch (FormatException ex)
					{
						_index--;
						throw Error(ex.Message);
					}
				default:
					_index--;
					throw Error(token.Kind == Kind.End ? "the filter ends where a value was expected" : $"unexpected '{token.Text}'");
			}
		}

		private Node ParseCall(Token name)
		{
			Next(); // '('
			var args = new List<Node>();
			if (Peek.Kind != Kind.Close)
			{
				do
				{
					args.Add(ParseOr());
				} while (Peek.Kind == Kind.Comma && Next() != null);
			}
			if (Next().Kind != Kind.Close)
			{
				_index--;
				throw Error($"',' or ')' expected in {name.Text}(…)");
			}

			int arity = name.Text == "tolower" || name.Text == "toupper" ? 1 : 2;
			if (name.Text != "substringof" && name.Text != "startswith" && name.Text != "endswith" && arity == 2)
				throw new FormatException($"Invalid $filter '{_text}': unknown function '{name.Text}' at position {name.Position} (known: substringof, startswith, endswith, tolower, toupper)");
			if (args.Count != arity)
				throw new FormatException($"Invalid $filter '{_text}': {name.Text} takes {arity} argument(s), not {args.Count}, at position {name.Position}");
			foreach (var arg in args)
			{
				if (arg.Type != typeof(string) && arg.Type != null)
					throw new FormatException($"Invalid $filter '{_text}': {name.Text} needs text arguments, not {arg.Type.Name}, at position {name.Position}");
			}

			var a = args[0];
			switch (name.Text)
			{
				case "tolower":
				case "toupper":
					bool lower = name.Text == "tolower";
					return new Lambda(typeof(string), item =>
					{
						var value = a.Eval(item);
						return value is string s ? (lower ? s.ToLowerInvariant() : s.ToUpperInvariant()) : value;
					});
			}
			var b = args[1];
			Func<string, string, bool> test;
			switch (name.Text)
			{
				case "substringof": test = (x, y) => y.IndexOf(x, StringComparison.Ordinal) >= 0; break;
				case "startswith": test = (x, y) => x.StartsWith(y, StringComparison.Ordinal); break;
				default: test = (x, y) => x.EndsWith(y, StringComparison.Ordinal); break;
			}
			return new Lambda(typeof(bool), item => a.Eval(item) is string x && b.Eval(item) is string y && test(x, y));
		}

		/// <summary>
		/// A text literal compared with a typed value is read as that type ('true', '2', 'Item' for an enum).
		/// </summary>
		private Node Coerce(Node node, Node other)
		{
			var target = other.Type == null ? null : Nullable.GetUnderlyingType(other.Type) ?? other.Type;
			if (!(node is Literal literal) || !(literal.Value is string text) || target == null || target == typeof(string) || target == typeof(object))
				return node;
			try
			{
				object value;
				if (target.IsEnum)
					value = Enum.Parse(target, text);
				else if (target == typeof(Guid))
					value = Guid.Parse(text);
				else if (target == typeof(DateTime))
					value = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
				else
					value = Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
				return new Literal(value, target);
			}
			catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException || ex is OverflowException)
			{
				throw new FormatException($"Invalid $filter '{_text}': '{text}' cannot be read as {target.Name}");
			}
		}

		private void CheckComparable(Node left, Node right, string op)
		{
			string a = Category(left.Type), b = Category(right.Type);
			bool enum_and_number = (a != null && a.StartsWith("enum:") && b == "number") || (b != null && b.StartsWith("enum:") && a == "number");
			if (a != null && b != null && a != b && !enum_and_number)
				throw new FormatException($"Invalid $filter '{_text}': cannot '{op}' {left.Type.Name} with {right.Type.Name}");
		}

		/// <summary>
		/// "number" for every numeric type, "enum:" and the name for an enum, the type name otherwise; null for null.
		/// </summary>
		private static string Category(Type type)
		{
			if (type == null)
				return null;
			type = Nullable.GetUnderlyingType(type) ?? type;
			if (type.IsEnum)
				return "enum:" + type.FullName;
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16: case TypeCode.Int32:
				case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64: case TypeCode.Single: case TypeCode.Double:
				case TypeCode.Decimal:
					return "number";
			}
			return type.FullName;
		}

		private static void RequireBoolean(Node node, string where)
		{
			if (node.Type != typeof(bool) && node.Type != typeof(bool?))
				throw new FormatException($"Invalid $filter: the operand of {where} must be true or false, not {(node.Type == null ? "null" : node.Type.Name)}");
		}

		private static bool IsTrue(object value) => value is bool b && b;

		private static bool Compare(string op, object a, object b)
		{
			// A path that passes through a null makes every comparison false here.
			// LinqToQuerystring builds plain member-access expressions, which on in-memory objects
			// throw NullReferenceException at the null step.
			if (a == PropertyPath.Missing || b == PropertyPath.Missing)
				return false;
			if (a == null || b == null)
			{
				bool both = a == null && b == null;
				return op == "eq" ? both : op == "ne" ? !both : false;
			}
			int order = CompareValues(a, b);
			switch (op)
			{
				case "eq": return order == 0;
				case "ne": return order != 0;
				case "gt": return order > 0;
				case "ge": return order >= 0;
				case "lt": return order < 0;
				default: return order <= 0;
			}
		}

		/// <summary>
		/// Numbers (and enums against numbers) by value, text by ordinal, the rest by IComparable.
		/// </summary>
		internal static int CompareValues(object a, object b)
		{
			bool a_number = Category(a.GetType()) == "number", b_number = Category(b.GetType()) == "number";
			if ((a_number || a is Enum) && (b_number || b is Enum) && a.GetType() != b.GetType())
			{
				if (a is double || a is float || b is double || b is float)
					return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
				return Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
			}
			if (a is string sa && b is string sb)
				return string.CompareOrdinal(sa, sb);
			if (a is IComparable comparable && a.GetType() == b.GetType())
				return comparable.CompareTo(b);
			throw new InvalidOperationException($"Cannot compare {a.GetType().Name} with {b.GetType().Name}");
		}

		private static List<Token> Tokenize(string text)
		{
			var tokens = new List<Token>();
			int i = 0;
			while (true)
			{
				while (i < text.Length && char.IsWhiteSpace(text[i]))
					i++;
				var token = new Token { Position = i };
				tokens.Add(token);
				if (i >= text.Length)
				{
					token.Kind = Kind.End;
					token.Text = "";
					return tokens;
				}

				char c = text[i];
				if (c == '(' || c == ')' || c == ',')
				{
					token.Kind = c == '(' ? Kind.Open : c == ')' ? Kind.Close : Kind.Comma;
					token.Text = c.ToString();
					i++;
				}
				else if (c == '\'')
				{
					token.Kind = Kind.Text;
					token.Value = ReadQuoted(text, ref i);
					token.Text = text.Substring(token.Position, i - token.Position);
				}
				else if (char.IsLetter(c) || c == '_')
				{
					int start = i;
					while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '/'))
						i++;
					token.Text = text.Substring(start, i - start);
					token.Kind = Kind.Word;
					if (i < text.Length && text[i] == '\'' && (token.Text == "guid" || token.Text == "datetime"))
					{
						string literal = ReadQuoted(text, ref i);
						token.Kind = Kind.Typed;
						token.Value = ParseTyped(token.Text, literal, token.Position, text);
						token.Text = text.Substring(start, i - start);
					}
				}
				else if (char.IsDigit(c) || ((c == '-' || c == '.') && i + 1 < text.Length && char.IsDigit(text[i + 1])))
				{
					token.Kind = Kind.Number;
					token.Value = ReadNumber(text, ref i);
					token.Text = text.Substring(token.Position, i - token.Position);
				}
				else
				{
					throw new FormatException($"Invalid $filter '{text}': unexpected character '{c}' at position {i}");
				}
			}
		}

		private static string ReadQuoted(string text, ref int i)
		{
			int start = i++;
			var value = new System.Text.StringBuilder();
			while (i < text.Length)
			{
				if (text[i] == '\'')
				{
					if (i + 1 < text.Length && text[i + 1] == '\'')
					{
						value.Append('\'');
						i += 2;
						continue;
					}
					i++;
					return value.ToString();
				}
				value.Append(text[i++]);
			}
			throw new FormatException($"Invalid $filter '{text}': the text literal at position {start} has no closing quote");
		}

		private static object ParseTyped(string kind, string literal, int position, string text)
		{
			if (kind == "guid" && Guid.TryParse(literal, out Guid guid))
				return guid;
			if (kind == "datetime" && DateTime.TryParse(literal, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime date))
				return date;
			throw new FormatException($"Invalid $filter '{text}': {kind}'{literal}' at position {position} is not a valid {kind}");
		}

		private static object ReadNumber(string text, ref int i)
		{
			int start = i;
			if (text[i] == '-')
				i++;
			while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.'))
				i++;
			if (i < text.Length && (text[i] == 'e' || text[i] == 'E') && i + 1 < text.Length && (char.IsDigit(text[i + 1]) || text[i + 1] == '-' || text[i + 1] == '+'))
			{
				i += 2;
				while (i < text.Length && char.IsDigit(text[i]))
					i++;
			}
			string number = text.Substring(start, i - start);
			char suffix = i < text.Length ? char.ToUpperInvariant(text[i]) : ' ';
			if (suffix == 'M' || suffix == 'D' || suffix == 'F' || suffix == 'L')
				i++;
			if (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
				throw new FormatException($"Invalid $filter '{text}': '{text.Substring(start, i - start + 1)}' at position {start} is not a number");

			var style = NumberStyles.Float;
			var culture = CultureInfo.InvariantCulture;
			try
			{
				switch (suffix)
				{
					case 'M': return decimal.Parse(number, style, culture);
					case 'D': case 'F': return double.Parse(number, style, culture);
					case 'L': return long.Parse(number, NumberStyles.AllowLeadingSign, culture);
				}
				if (number.IndexOf('.') < 0 && number.IndexOfAny(new[] { 'e', 'E' }) < 0)
					return int.TryParse(number, NumberStyles.AllowLeadingSign, culture, out int whole) ? (object)whole : long.Parse(number, NumberStyles.AllowLeadingSign, culture);
				return number.IndexOfAny(new[] { 'e', 'E' }) < 0 ? (object)decimal.Parse(number, style, culture) : double.Parse(number, style, culture);
			}
			catch (Exception ex) when (ex is FormatException || ex is OverflowException)
			{
				throw new FormatException($"Invalid $filter '{text}': '{number}' at position {start} is not a number");
			}
		}
	}
}
