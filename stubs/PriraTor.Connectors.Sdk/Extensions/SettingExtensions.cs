// Stand-in for the host SDK (PriraTor.Connectors.Sdk): integer reading of service settings.
using System.Globalization;
using PriraTor.Connectors.Sdk.Service;

namespace PriraTor.Connectors.Sdk.Extensions
{
	public static class SettingExtensions
	{
		/// <summary>
		/// A missing setting, or a value that is not a whole number, gives default_value.
		/// </summary>
		public static int ValueAsInt32(this ISetting setting, int default_value)
		{
			return int.TryParse(setting?.Value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
				? value
				: default_value;
		}
	}
}
