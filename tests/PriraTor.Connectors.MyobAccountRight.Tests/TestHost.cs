using System;
using System.IO;
using MYOB.AccountRight.SDK.Service;
using PriraTor.Connectors.Sdk.Hosting;
using Xunit;

// The server stand-in and the client session cache are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriraTor.Connectors.MyobAccountRight.Tests
{
	/// <summary>
	/// The host's part for the tests: fresh server data, a context that logs into a string, and
	/// connection settings defined by a connector with the given values over its defaults.
	/// </summary>
	internal static class TestHost
	{
		public const string ON_PREMISE_URL = "http://localhost:8080/accountright";
		public const string CLEARWATER = "Clearwater Trading||9ed03dac-c6f9-5766-81a3-5ad772d52689";
		public const string KESTREL = "Kestrel Consulting||53765f96-d076-5f87-9907-82d4a2c12d7e";

		public static HostContext NewContext(out StringWriter log)
		{
			log = new StringWriter();
			return new HostContext(log);
		}

		/// <summary>
		/// Reloads the server's data, so each test starts from the shipped company files, served in
		/// pages of ten, so that Clearwater's 17 accounts take two.
		/// </summary>
		public static HostSettings ConnectionSettings(Func<HostSettings, bool> define_settings, params string[] ids_and_values)
		{
			AccountRightServer.Load();
			AccountRightServer.PageSize = 10;

			var settings = new HostSettings();
			define_settings(settings);
			for (int i = 0; i < ids_and_values.Length; i += 2)
			{
				settings.SetValue(ids_and_values[i], ids_and_values[i + 1]);
			}

			return settings;
		}
	}
}
