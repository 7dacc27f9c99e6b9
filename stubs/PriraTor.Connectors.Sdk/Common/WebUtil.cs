// Stand-in for the host SDK (PriraTor.Connectors.Sdk): URL comparison.
using System;

namespace PriraTor.Connectors.Sdk.Common
{
	public static class WebUtil
	{
		/// <summary>
		/// Compares only the given parts of two absolute URLs, ignoring case. Text that is not an
		/// absolute URL (null included) is equal only to the same text.
		/// </summary>
		public static bool UrlsAreEqual(string url_a, string url_b, UriComponents components)
		{
			if (Uri.TryCreate(url_a, UriKind.Absolute, out Uri uri_a) && Uri.TryCreate(url_b, UriKind.Absolute, out Uri uri_b))
			{
				return Uri.Compare(uri_a, uri_b, components, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
			}

			return string.Equals(url_a ?? "", url_b ?? "", StringComparison.OrdinalIgnoreCase);
		}
	}
}
