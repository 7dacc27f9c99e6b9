// Stand-in for the host SDK (PriraTor.Connectors.Sdk): array helpers.
using System.Linq;

namespace PriraTor.Connectors.Sdk.Common
{
	public static class ArrayUtil
	{
		public static string[] RemoveEmptyValues(string[] values)
		{
			return values.Where(value => !string.IsNullOrEmpty(value)).ToArray();
		}
	}
}
