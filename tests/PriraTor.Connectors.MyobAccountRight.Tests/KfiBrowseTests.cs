/*
 * Exercises the connector's registered KFI field browse against the AccountRight data loaded for
 * the tests. FieldBrowse starts a client host, creates the browse, has it define its settings and
 * then overwrites some of them from name, value pairs. Each test then calls GetFieldValues or
 * ShowBrowseDialog with display and hidden lists for the browse to fill. Placeholders in the
 * context are substituted into the primary query. Dialog answers are registered through
 * DialogDriver before ShowBrowseDialog opens the dialog. The caching test reloads the server data
 * with a changed name to see when cached results are reused and when they are refetched.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MYOB.AccountRight.SDK.Service;
using PriraTor.Connectors.MyobAccountRight.Forms;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Hosting;
using Xunit;

namespace PriraTor.Connectors.MyobAccountRight.Tests
{
	public class KfiBrowseTests
	{
		/// <summary>
		/// The registered field browse, with the field's settings defined and then given values.
		/// </summary>
		private static IKfiBrowse FieldBrowse(out HostContext context, out HostSettings connection, out HostSettings field, params string[] field_values)
		{
			// ClientHost.Start returns the registered actions; Single fails unless exactly one
			// field browse is registered.
			var actions = ClientHost.Start(out _, out context, out connection);
			var browse = (IKfiBrowse)actions.Find<IKfiBrowse>().Single().Create();

			field = new HostSettings();
			// The settings are defined before any are given values; a pair list with an odd count
			// throws IndexOutOfRangeException at its last name.
			Assert.True(browse.SettingDefinitions(context, field));
			for (int i = 0; i < field_values.Length; i += 2)
			{
				field.SetValue(field_values[i], field_values[i + 1]);
			}

			return browse;
		}

		[Fact]
		public void PrimaryQueryWithPlaceholderFindsTheField()
		{
			var browse = FieldBrowse(out var context, out var connection, out var field,
				"BrowseMode", "Select Supplier", "PrimaryQuery", "BuyingDetails/ABN eq '<<F1>>'", "DisplayValueFormat", "{Name}", "HiddenValueFormat", "{UID}");
			// <<F1>> in the primary query is replaced from context.Placeholders, so the filter
			// compares the ABN with this value.
			context.Placeholders["F1"] = "33 102 417 032";
			var display = new List<string>();
			var hidden = new List<string>();

			Assert.Equal(ActionResult.Success, browse.GetFieldValues(context, connection, field, display, hidden));
			Assert.Equal(new[] { "Telco Direct" }, display);
			Assert.Equal(new[] { "354cdf1e-03c0-5167-91c2-5bf16a47c20e" }, hidden);

			// With a HiddenValueFormat set, the browse reports that the field returns hidden data.
			Assert.Equal(ActionResult.Success, browse.FieldReturnsHiddenData(context, connection, field, out bool returns_hidden));
			Assert.True(returns_hidden);
			Assert.Equal(ActionResult.Success, browse.GetKfiFieldType(context, connection, field, out var field_type));
			Assert.Equal(KfiFieldTypes.Generic, field_type);

			// An unknown browse mode makes GetFieldValues return Error and record one user error
			// message; Assert.Single fails on any other count.
			field.SetValue("BrowseMode", "Select Nothing");
			Assert.Equal(ActionResult.Error, browse.GetFieldValues(context, connection, field, display, hidden));
			Assert.Contains("Invalid browse mode", Assert.Single(context.UserErrorMessages));
		}

		/// <summary>
		/// Without a dialog (values shown as a list): the result type, the paging that All Items asks
		/// for unless the query sets $top, the fallbacks when nothing is found and the existing-value
		/// actions. Values are accounts' DisplayIDs; 17 accounts, 10 to a server page unless $top sets it.
		/// </summary>
		[Theory]
		[InlineData("", "Keep Existing", "First Item", "Level ge 1", "Ignore", "", "Old")]
		[InlineData("", "", "First Item", "Level ge 1", "Ignore", "", "1-0000")]
		[InlineData("", "", "All Items", "Level ge 1", "Ignore", "", "17 accounts")]
		[InlineData("", "", "All Items", "Level ge 1&$top=12", "Ignore", "", "12 accounts")]
		[InlineData("", "", "All Items", "Name eq 'Nobody'", "Ignore", "", "")]
		[InlineData("", "", "First Item", "", "Show Available Items", "startswith(DisplayID,'6-')&$orderby=Name", "6-0000,6-1000,6-1100,6-1200,6-2000")]
		[InlineData("true", "Replace Existing", "First Item", "DisplayID eq '4-2000'", "Ignore", "", "4-2000")]
		[InlineData("true", "Show Available Items", "First Item", "DisplayID eq '4-2000'", "Ignore", "IsHeader eq false and Level eq 2", "4-1000,4-2000,6-2000")]
		public void ListBrowseFollowsResultTypeFallbackAndExistingValueActions(string use_caching, string existing_action, string result_type, string primary_query, string fallback, string search_filter, string expected)
		{
			// An empty use_caching cell means caching off. With Keep Existing the preset Old
			// survives even though the query finds accounts. All Items gathers all 17 accounts
			// across two server pages of 10 unless $top=12 caps it. A query that finds nothing
			// with Ignore leaves the list empty. Show Available Items lists what the additional
			// filter finds, in its order, as either the fallback or the existing-value action.
			var browse = FieldBrowse(out var context, out var connection, out var field,
				"DisplayAsList", "true", "UseCaching", use_caching == "" ? "false" : use_caching, "DisplayValueFormat", "{DisplayID}",
				"PrimaryQuery", primary_query, "PrimaryQueryResultType", result_type, "PrimaryQueryFallbackAction", fallback, "AdditionalSearchFilter", search_filter);
			var display = new List<string>();
			// A non-empty existing_action preloads Old as the field's current value for that
			// action to act on.
			if (existing_action != "")
			{
				field.SetValue("ExistingValueAction", existing_action);
				display.Add("Old");
			}

			Assert.Equal(ActionResult.Success, browse.ShowBrowseDialog(context, connection, field, display, new List<string>()));
			// Rows ending in ' accounts' compare only the count; the others compare the
			// comma-joined values, so an empty expectation means nothing was returned.
			Assert.Equal(expected, expected.EndsWith(" accounts") ? display.Count + " accounts" : string.Join(",", display));
		}

		/// <summary>
		/// The dialog paths: it opens with the available items, with several primary hits, or empty
		/// for a search (which keeps the additional filter); the pick, or a cancel, decides the
		/// result; the dialog's position is kept in the field's setting. An additional filter that
		/// carries a sort leaves the dialog's searches working.
		/// </summary>
		[Theory]
		[InlineData("", "Show Available Items", "", "", "", "4,4", "110", "Harbour St fit-out")]
		[InlineData("", "Ignore", "substringof('fit', Name)", "", "", "2,2", "120", "Kings Rd fit-out")]
		[InlineData("", "Show Search Form", "", "IsHeader eq false&$orderby=Name", "", "0,3", "200", "Maintenance")]
		[InlineData("Show Search Form", "Ignore", "", "", "Kings", "0,1", "120", "Kings Rd fit-out")]
		[InlineData("Show Available Items", "Ignore", "", "", "", "4,4", null, "Old")]
		public void DialogBrowseReturnsThePickedJob(string existing_action, string fallback, string primary_query, string search_filter, string search_text, string rows, string pick_number, string expected)
		{
			var browse = FieldBrowse(out var context, out var connection, out var field,
				"BrowseMode", "Select Job", "DisplayValueFormat", "{Name}", "PrimaryQuery", primary_query, "PrimaryQueryResultType", "All Items",
				"PrimaryQueryFallbackAction", fallback, "AdditionalSearchFilter", search_filter);
			var display = new List<string>();
			if (existing_action != "")
			{
				field.SetValue("ExistingValueAction", existing_action);
				display.Add("Old");
			}
			// Holds the grid's row count when the dialog opens and again after any search, so
			// '0,3' means it opened empty and the search found three jobs.
			var rows_seen = new List<int>();

			DialogDriver.OnNextDialog<JobSearch_Form>(form =>
			{
				var grid = DialogDriver.Find<DataGridView>(form, "grid");
				rows_seen.Add(grid.Rows.Count);
				// Searches when the row gives text or when the dialog opened empty; in the empty
				// case the search text is blank and the additional filter alone decides the rows.
				if (search_text != "" || rows_seen[0] == 0)
				{
					DialogDriver.Find<ComboBox>(form, "fieldComboBox").SelectedItem = "Name";
					DialogDriver.Find<TextBox>(form, "searchTextBox").Text = search_text;
					DialogDriver.Find<Button>(form, "searchButton").PerformClick();
				}
				rows_seen.Add(grid.Rows.Count);
				// Job numbers are trimmed before comparing; a null pick_number matches no row, so
				// that case presses Cancel.
				var row = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Cells["Number"].Value.ToString().Trim() == pick_number);
				if (row == null)
				{
					DialogDriver.Find<Button>(form, "cancelButton").PerformClick();
					return;
				}
				grid.CurrentCell = row.Cells[0];
				DialogDriver.Find<Button>(form, "okButton").PerformClick();
				// A refused pick closes the dialog anyway, so the test fails rather than waits.
				if (form.DialogResult == DialogResult.None)
				{
					form.DialogResult = DialogResult.Cancel;
				}
			});

			var result = browse.ShowBrowseDialog(context, connection, field, display, new List<string>());

			// A cancel returns Cancel and leaves display untouched, which is why the last row
			// still expects Old.
			Assert.Equal(pick_number == null ? ActionResult.Cancel : ActionResult.Success, result);
			Assert.Equal(rows, string.Join(",", rows_seen));
			Assert.Equal(new[] { expected }, display);
			// The dialog stores its position in SearchFormPosition as four comma-separated
			// integers, the first two possibly negative.
			Assert.Matches(@"^-?\d+,-?\d+,\d+,\d+$", field["SearchFormPosition"].Value);
		}

		/// <summary>
		/// Cached data answers until the primary query finds nothing, which refetches; the dialog's
		/// Refresh refetches too.
		/// </summary>
		[Fact]
		public void CachedAccountsAreRefetchedOnAMissAndOnRefresh()
		{
			var browse = FieldBrowse(out var context, out var connection, out var field,
				"BrowseMode", "Select Account", "DisplayValueFormat", "{Name}", "PrimaryQuery", "Name eq '<<F1>>'", "UseCaching", "true");
			// Sets the placeholder, runs the primary query and returns the comma-joined display
			// values, empty when nothing matched.
			string Lookup(string name)
			{
				context.Placeholders["F1"] = name;
				var display = new List<string>();
				Assert.Equal(ActionResult.Success, browse.GetFieldValues(context, connection, field, display, new List<string>()));
				return string.Join(",", display);
			}

			Assert.Equal("Telephone", Lookup("Telephone"));
			// The server now knows only the new name, but the cached list still answers the old
			// one.
			LoadServerData("\"Name\": \"Telephone\"", "\"Name\": \"Phone and Internet\"");
			Assert.Equal("Telephone", Lookup("Telephone"));
			// The new name misses the cache, which triggers a refetch that finds it.
			Assert.Equal("Phone and Internet", Lookup("Phone and Internet"));
			// That refetch replaced the cache, so the old name now finds nothing.
			Assert.Equal("", Lookup("Telephone"));

			LoadServerData("\"Name\": \"Stationery\"", "\"Name\": \"Office Supplies\"");
			// With no primary query and Show Search Form as the fallback, ShowBrowseDialog goes
			// straight to the dialog.
			field.SetValue("PrimaryQuery", "");
			field.SetValue("PrimaryQueryFallbackAction", "Show Search Form");
			var seen = new List<string>();
			DialogDriver.OnNextDialog<AccountSearch_Form>(form =>
			{
				var grid = DialogDriver.Find<DataGridView>(form, "grid");
				DialogDriver.Find<ComboBox>(form, "fieldComboBox").SelectedItem = "DisplayID";
				DialogDriver.Find<TextBox>(form, "searchTextBox").Text = "6-1100";
				DialogDriver.Find<Button>(form, "searchButton").PerformClick();
				// The first search reads the cached name; Refresh fetches again from the reloaded
				// data and shows the new name.
				seen.Add((string)grid.Rows[0].Cells["Name"].Value);
				DialogDriver.Find<Button>(form, "refreshButton").PerformClick();
				seen.Add((string)grid.Rows[0].Cells["Name"].Value);
				DialogDriver.Find<Button>(form, "cancelButton").PerformClick();
			});

			Assert.Equal(ActionResult.Cancel, browse.ShowBrowseDialog(context, connection, field, new List<string>(), new List<string>()));
			Assert.Equal(new[] { "Stationery", "Office Supplies" }, seen);
		}

		/// <summary>
		/// Loads the shipped server data with one text replaced.
		/// </summary>
		private static void LoadServerData(string old_text, string new_text)
		{
			// The shipped data file sits beside the assembly that defines AccountRightServer.
			// Replace changes every occurrence of old_text, and the temp copy is deleted once it
			// is loaded.
			var shipped = Path.Combine(Path.GetDirectoryName(typeof(AccountRightServer).Assembly.Location), AccountRightServer.DATA_FILE_NAME);
			var changed = Path.GetTempFileName();
			File.WriteAllText(changed, File.ReadAllText(shipped).Replace(old_text, new_text));
			AccountRightServer.Load(changed);
			File.Delete(changed);
		}
	}
}
