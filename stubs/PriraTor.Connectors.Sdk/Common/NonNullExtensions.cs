// Stand-in for the host SDK (PriraTor.Connectors.Sdk): null-safe strings and sequences.
using System.Collections.Generic;
using System.Linq;

namespace PriraTor.Connectors.Sdk.Common
{
	public static class NonNullExtensions
	{
		public static string NonNull(this string text)
		{
			return text ?? "";
		}

		/// <summary>
		/// A null sequence gives an empty one, and null entries are left out.
		/// </summary>
		public static IEnumerable<T> NonNull<T>(this IEnumerable<T> items)
		{
			return items == null ? Enumerable.Empty<T>() : items.Where(item => item != null);
		}
	}
}
