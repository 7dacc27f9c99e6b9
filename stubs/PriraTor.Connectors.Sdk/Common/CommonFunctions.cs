// Stand-in for the host SDK (PriraTor.Connectors.Sdk): property paths and version comparison.
using System;
using System.Reflection;

namespace PriraTor.Connectors.Sdk.Common
{
	public static class CommonFunctions
	{
		/// <summary>
		/// Walks public properties along the path, e.g. "Contact/UID" with '/' as separator. A null
		/// value on the way gives null; a missing property throws an ArgumentException.
		/// </summary>
		public static object GetPropertyValue(object obj, string path, params char[] separators)
		{
			var value = obj;

			foreach (var name in SplitPath(path, separators))
			{
				if (value == null)
				{
					return null;
				}

				value = FindProperty(value.GetType(), name).GetValue(value, null);
			}

			return value;
		}

		/// <summary>
		/// The declared type of the last property on the path (nullable types are not unwrapped).
		/// </summary>
		public static Type GetPropertyType(Type type, string path, params char[] separators)
		{
			var result = type;

			foreach (var name in SplitPath(path, separators))
			{
				result = FindProperty(result, name).PropertyType;
			}

			return result;
		}

		/// <summary>
		/// Compares dotted versions part by part, numerically where both parts are numbers, so
		/// "2014.3" is below "2015" and "2015" equals "2015.0". Negative when version_a is lower.
		/// </summary>
		public static int CompareVersions(string version_a, string version_b)
		{
			if (version_a == null || version_b == null)
			{
				return version_a == null ? (version_b == null ? 0 : -1) : 1;
			}

			var parts_a = version_a.Trim().Split('.');
			var parts_b = version_b.Trim().Split('.');

			for (int index = 0; index < Math.Max(parts_a.Length, parts_b.Length); index++)
			{
				var part_a = index < parts_a.Length ? parts_a[index] : "0";
				var part_b = index < parts_b.Length ? parts_b[index] : "0";

				int result;
				if (long.TryParse(part_a, out long number_a) && long.TryParse(part_b, out long number_b))
				{
					result = number_a.CompareTo(number_b);
				}
				else
				{
					result = string.Compare(part_a, part_b, StringComparison.OrdinalIgnoreCase);
				}

				if (result != 0)
				{
					return Math.Sign(result);
				}
			}

			return 0;
		}

		private static string[] SplitPath(string path, char[] separators)
		{
			if (path == null)
			{
				throw new ArgumentNullException(nameof(path));
			}

			// Names are used exactly as written; without separators the path is one name.
			return separators == null || separators.Length == 0
				? new[] { path }
				: path.Split(separators, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// The most derived declaration wins, so a property hidden with "new" is not ambiguous.
		/// </summary>
		private static PropertyInfo FindProperty(Type type, string name)
		{
			for (var current = type; current != null; current = current.BaseType)
			{
				var property = current.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				if (property != null && property.GetIndexParameters().Length == 0)
				{
					return property;
				}
			}

			throw new ArgumentException($"'{type.Name}' has no property '{name}'");
		}
	}
}
