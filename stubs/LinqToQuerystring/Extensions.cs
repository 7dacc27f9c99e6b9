// Stand-in for LinqToQuerystring: the IQueryable<T>.LinqToQuerystring(query string) extension.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LinqToQuerystring
{
	public static class Extensions
	{
		/// <summary>
		/// Applies an OData v3 query string ("$filter=…&$orderby=…&$skip=…&$top=…", options joined by '&', a
		/// leading '?' allowed) to the source: filter first, then order, skip and top. An empty string leaves the
		/// source as it is. A query that cannot be parsed throws a FormatException that says what is wrong.
		/// </summary>
		public static IQueryable<T> LinqToQuerystring<T>(this IQueryable<T> query, string query_string = "", bool force_dynamic_properties = false)
		{
			if (force_dynamic_properties)
				throw new NotSupportedException("Dynamic properties are not supported");

			var options = new Dictionary<string, string>();
			foreach (var part in SplitOptions((query_string ?? "").TrimStart('?')))
			{
				int equals = part.IndexOf('=');
				string name = (equals < 0 ? part : part.Substring(0, equals)).Trim();
				if (name != "$filter" && name != "$orderby" && name != "$skip" && name != "$top")
					throw new FormatException($"Unsupported query option '{part}' (supported: $filter, $orderby, $skip, $top)");
				if (options.ContainsKey(name))
					throw new FormatException($"Query option '{name}' is given twice");
				options[name] = equals < 0 ? "" : part.Substring(equals + 1);
			}

			if (options.TryGetValue("$filter", out string filter) && filter.Trim().Length > 0)
			{
				var predicate = FilterParser.Parse(filter, typeof(T));
				query = query.Where(item => predicate(item));
			}

			if (options.TryGetValue("$orderby", out string orderby) && orderby.Trim().Length > 0)
				query = OrderBy(query, orderby);

			if (options.TryGetValue("$skip", out string skip))
				query = query.Skip(ParseCount("$skip", skip));

			if (options.TryGetValue("$top", out string top))
				query = query.Take(ParseCount("$top", top));

			return query;
		}

		/// <summary>
		/// Splits on '&' outside single-quoted literals, so 'A&B' inside a filter stays whole.
		/// </summary>
		internal static IEnumerable<string> SplitOptions(string text)
		{
			bool in_quotes = false;
			int start = 0;
			for (int i = 0; i <= text.Length; i++)
			{
				if (i < text.Length && text[i] == '\'')
				{
					in_quotes = !in_quotes;
				}
				else if (i == text.Length || (text[i] == '&' && !in_quotes))
				{
					var part = text.Substring(start, i - start);
					if (part.Trim().Length > 0)
						yield return part;
					start = i + 1;
				}
			}
		}

		private static int ParseCount(string name, string value)
		{
			if (!int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int count))
				throw new FormatException($"{name} needs a whole number of zero or more, not '{value}'");
			return count;
		}

		private static IQueryable<T> OrderBy<T>(IQueryable<T> query, string orderby)
		{
			IOrderedQueryable<T> ordered = null;
			foreach (var key_text in orderby.Split(','))
			{
				var words = key_text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0 || words.Length > 2 || (words.Length == 2 && words[1] != "asc" && words[1] != "desc"))
					throw new FormatException($"$orderby key '{key_text.Trim()}' must be a property path, optionally followed by asc or desc");

				var path = PropertyPath.Resolve(typeof(T), words[0]);
				bool descending = words.Length == 2 && words[1] == "desc";
				var comparer = ValueComparer.Instance;

				if (ordered == null)
					ordered = descending ? query.OrderByDescending(item => path.GetOrNull(item), comparer) : query.OrderBy(item => path.GetOrNull(item), comparer);
				else
					ordered = descending ? ordered.ThenByDescending(item => path.GetOrNull(item), comparer) : ordered.ThenBy(item => path.GetOrNull(item), comparer);
			}
			return ordered;
		}
	}

	/// <summary>
	/// Orders values of one property: nulls first, numbers by value, strings by culture, others by IComparable.
	/// </summary>
	internal sealed class ValueComparer : IComparer<object>
	{
		public static readonly ValueComparer Instance = new ValueComparer();

		public int Compare(object a, object b)
		{
			if (a == null || b == null)
				return a == null ? (b == null ? 0 : -1) : 1;
			if (a is string sa && b is string sb)
				return string.Compare(sa, sb, StringComparison.CurrentCulture);
			return FilterParser.CompareValues(a, b);
		}
	}

	/// <summary>
	/// A '/'-separated chain of public properties, resolved against a static type. Reading through a null part
	/// gives Missing instead of throwing.
	/// </summary>
	internal sealed class PropertyPath
	{
		public static readonly object Missing = new object();

		private readonly System.Reflection.PropertyInfo[] _chain;
		public Type Type { get; }
		public string Text { get; }

		private PropertyPath(System.Reflection.PropertyInfo[] chain, string text)
		{
			_chain = chain;
			Text = text;
			Type = chain[chain.Length - 1].PropertyType;
		}

		public static PropertyPath Resolve(Type type, string text)
		{
			var chain = new List<System.Reflection.PropertyInfo>();
			foreach (var name in text.Split('/'))
			{
				var property = FindProperty(type, name);
				if (property == null)
					throw new FormatException($"'{type.Name}' has no property '{name}' (in '{text}')");
				chain.Add(property);
				type = property.PropertyType;
			}
			return new PropertyPath(chain.ToArray(), text);
		}

		private static System.Reflection.PropertyInfo FindProperty(Type type, string name)
		{
			// The most derived declaration wins, so a property redeclared in a subclass is not ambiguous.
			for (var t = type; t != null; t = t.BaseType)
			{
				var property = t.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
				if (property != null && property.GetIndexParameters().Length == 0)
					return property;
			}
			return null;
		}

		/// <summary>
		/// The value at the end of the path, null when it is null, Missing when a part before it is null.
		/// </summary>
		public object Get(object item)
		{
			object value = item;
			for (int i = 0; i < _chain.Length; i++)
			{
				if (value == null)
					return Missing;
				value = _chain[i].GetValue(value, null);
			}
			return value;
		}

		public object GetOrNull(object item)
		{
			var value = Get(item);
			return value == Missing ? null : value;
		}
	}
}
