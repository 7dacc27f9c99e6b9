// Stand-in for the host SDK (PriraTor.Connectors.Sdk): enum values by Description text or member name.
using System;
using System.ComponentModel;
using System.Reflection;

namespace PriraTor.Connectors.Sdk.Common
{
	public static class EnumUtil
	{
		/// <summary>
		/// Reads a member from its Description text or, failing that, its name (both ignoring case);
		/// throws an ArgumentException when neither matches.
		/// </summary>
		public static T GetValue<T>(this string text) where T : struct, Enum
		{
			var wanted = (text ?? "").Trim();
			var fields = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static);

			foreach (var field in fields)
			{
				var description = field.GetCustomAttribute<DescriptionAttribute>();
				if (description != null && string.Equals(description.Description, wanted, StringComparison.OrdinalIgnoreCase))
				{
					return (T)field.GetValue(null);
				}
			}

			foreach (var field in fields)
			{
				if (string.Equals(field.Name, wanted, StringComparison.OrdinalIgnoreCase))
				{
					return (T)field.GetValue(null);
				}
			}

			throw new ArgumentException($"'{text}' is not a {typeof(T).Name} value");
		}

		/// <summary>
		/// The member's Description text, or its name when it has none.
		/// </summary>
		public static string GetDescription(this Enum value)
		{
			var name = value.ToString();
			var field = value.GetType().GetField(name, BindingFlags.Public | BindingFlags.Static);
			var description = field?.GetCustomAttribute<DescriptionAttribute>();

			return description?.Description ?? name;
		}
	}
}
