/*
 * Drives the client connector as the desktop host starts it: Load, then the connection setting
 * definitions with test values, then action registration, all done by ClientHost.Start. The tests
 * check the defined settings and registered actions, how GetOrCreateClient reuses or replaces
 * sessions, the company file browse dialog, and the OAuth sign-in whose stored token a background
 * service then depends on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PriraTor.Connectors.MyobAccountRight.Forms;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Hosting;
using PriraTor.Connectors.Sdk.OAuth;
using Xunit;

namespace PriraTor.Connectors.MyobAccountRight.Tests
{
	/// <summary>
	/// The desktop host's start: Load, the connection settings' definitions with the given values,
	/// and the registered actions.
	/// </summary>
	internal static class ClientHost
	{
		/// <summary>
		/// Same defaults as the ApiClient tests; extra id and value pairs come after them.
		/// </summary>
		public static HostActions Start(out Client.Connector connector, out HostContext context, out HostSettings connection, params string[] connection_values)
		{
			var started = new Client.Connector();
			var host_context = TestHost.NewContext(out _);
			var actions = new HostActions();

			// Load must succeed before settings are defined and actions registered, and this order
			// is kept.
			Assert.Equal(ActionResult.OK, started.Load(host_context));
			connection = TestHost.ConnectionSettings(s => started.SettingDefinitions(host_context, s),
				new[] { "ServiceURL", TestHost.ON_PREMISE_URL, "Username", "Administrator", "CompanyFile", TestHost.CLEARWATER }.Concat(connection_values).ToArray());
			started.RegisterActions(host_context, actions);

			connector = started;
			context = host_context;
			return actions;
		}
	}

	public class ClientConnectorTests
	{
		[Fact]
		public void ConnectionSettingsAreDefinedAndLoadStartsFreshSessions()
		{
			var actions = ClientHost.Start(out var connector, out var context, out var connection);

			// The settings are defined in this order; LoginFormPosition is hidden from the user.
			Assert.Equal(new[] { "ServiceURL", "Username", "Password", "CompanyFile", "DeveloperKey", "DeveloperSecret", "AuthorisationType", "AuthorisationToken", "LoginFormPosition" }, connection.Items.Select(s => s.Id));
			Assert.Equal("https://api.myob.com/accountright", connection["ServiceURL"].DefaultValue);
			Assert.Equal("Authorization Code", connection["AuthorisationType"].Value);
			Assert.Equal(new[] { "Authorization Code", "Implicit" }, connection["AuthorisationType"].Values);
			Assert.False(connection["LoginFormPosition"].Visible);
			Assert.Single(actions.Find<IKfiBrowse>());
			Assert.Single(actions.Find<IValidation>());
			// Six upload document actions are registered, beside one browse and one validation
			// action.
			Assert.Equal(6, actions.Find<IUploadDocument>().Count());

			Assert.True(connector.GetOrCreateClient(context, connection, out var first));
			Assert.True(connector.GetOrCreateClient(context, connection, out var again));
			// The same connection settings give back the same session.
			Assert.Same(first.ApiSession, again.ApiSession);
			Assert.Equal("Clearwater Trading", first.CompanyFile.Name);
			connection.SetValue("CompanyFile", TestHost.KESTREL);
			connection.SetValue("Password", "kestrel");
			Assert.True(connector.GetOrCreateClient(context, connection, out var kestrel));
			// Another company file and password give a new session.
			Assert.NotSame(first.ApiSession, kestrel.ApiSession);

			Assert.Equal(ActionResult.OK, connector.Heartbeat(context));
			Assert.Equal(ActionResult.OK, connector.Load(context));
			Assert.True(connector.GetOrCreateClient(context, connection, out var after_load));
			// Load again starts a fresh session even for settings seen before.
			Assert.NotSame(first.ApiSession, after_load.ApiSession);
			Assert.Equal(ActionResult.OK, connector.Unload(context));
		}

		[Fact]
		public void CompanyFileBrowseListsTheServersFilesAndStoresThePick()
		{
			// A stored id that is not a GUID is replaced by the pick.
			ClientHost.Start(out _, out var context, out var connection, "CompanyFile", "Kestrel Consulting||53765f96");
			// Collects the grid's Name column in display order.
			var listed = new List<string>();

			DialogDriver.OnNextDialog<CompanyFileSearch_Form>(form =>
			{
				var grid = DialogDriver.Find<DataGridView>(form, "grid");
				listed.AddRange(grid.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells["Name"].Value));
				// Selects the row by its position in the listed names.
				grid.CurrentCell = grid.Rows[listed.IndexOf("Kestrel Consulting")].Cells[0];
				DialogDriver.Find<Button>(form, "okButton").PerformClick();
				// A refused pick closes the dialog anyway, so the test fails rather than waits.
				if (form.DialogResult == DialogResult.None)
				{
					form.DialogResult = DialogResult.Cancel;
				}
			});

			var picked = connection.Browse("CompanyFile", context);

			Assert.False(picked.Cancel);
			Assert.Equal(new[] { "Clearwater Trading", "Kestrel Consulting" }, listed);
			// The stored value is TestHost.KESTREL, replacing the non-GUID id.
			Assert.Equal(TestHost.KESTREL, connection["CompanyFile"].Value);
		}

		/// <summary>
		/// The sign-in stores its token in the setting; a background service on the cloud URL, which
		/// cannot sign in itself, then works with that token alone.
		/// </summary>
		[Fact]
		public void OAuthSignInStoresTheTokenThatTheCloudSessionUses()
		{
			// Cloud URL plus developer key and secret, which the OAuth sign-in needs.
			var cloud = new[] { "ServiceURL", "https://api.myob.com/accountright", "DeveloperKey", "key", "DeveloperSecret", "secret" };
			var actions = ClientHost.Start(out var connector, out var context, out var connection, cloud.Concat(new[] { "AuthorisationType", "Implicit" }).ToArray());

			// With the Implicit type the sign-in is refused: the token stays empty and one user
			// error names the type to use.
			var refused = connection.Browse("AuthorisationToken", context);
			Assert.True(refused.Cancel);
			Assert.Equal("", connection["AuthorisationToken"].Value);
			Assert.Contains("'Authorisation Code' Authorisation Type", Assert.Single(context.UserErrorMessages));

			connection.SetValue("AuthorisationType", "Authorization Code");
			var signed_in = connection.Browse("AuthorisationToken", context);
			Assert.False(signed_in.Cancel);
			// The setting holds the serialised token, so it can be read back into an access token.
			var token = TokenSerializer.Deserialize(connection["AuthorisationToken"].Value);
			Assert.False(string.IsNullOrEmpty(token.AccessToken));

			// From here on the context runs as a service, which cannot sign in itself.
			context.RunningAsService = true;
			// The validation action is made from its registration, as the host would make it.
			var validation = (IValidation)actions.Find<IValidation>().Single().Create();
			var settings = new HostSettings();
			validation.SettingDefinitions(context, settings);
			settings.SetValue("LookupQuery", "Name eq 'Telephone'");

			Assert.Equal(ActionResult.Success, validation.ValidateValues(context, connection, settings, new string[0], new List<string>(), out bool is_valid));
			Assert.True(is_valid);
			// Validation left the stored token's access token as it was.
			Assert.Equal(token.AccessToken, TokenSerializer.Deserialize(connection["AuthorisationToken"].Value).AccessToken);

			// Without the stored token the service has no way in.
			connector.Load(context);
			connection.SetValue("AuthorisationToken", "");
			Assert.Equal(ActionResult.Error, validation.ValidateValues(context, connection, settings, new string[0], new List<string>(), out is_valid));
			Assert.Contains("No authorisation token found", context.UserErrorMessages.Last());
		}
	}
}
