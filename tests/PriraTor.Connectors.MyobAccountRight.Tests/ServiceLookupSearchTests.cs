/*
 * Runs the service connector's lookup and search actions against the test server and checks what
 * they return. Lookup and Search create an action by id from the rig's registered actions, build
 * its settings from the action's own definitions with the given values laid over them, and run it
 * with the rig's connection and authorisation. Query builds the filter list a search takes. Each
 * test builds a fresh ServiceRig, which reloads the server data in pages of ten, so no test sees
 * another's results.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Hosting;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Search;
using Xunit;

namespace PriraTor.Connectors.MyobAccountRight.Tests
{
	/// <summary>
	/// The 13 lookups and 13 searches share LookupProviderBase and SearchProviderBase; these go
	/// through the Account, Supplier and Purchase Bill providers.
	/// </summary>
	public class ServiceLookupSearchTests
	{
		/// <summary>
		/// lookup_values alternate setting id and value, such as "MaxResults", "2"; an odd count
		/// makes ServiceRig.Settings read past the end of the array.
		/// </summary>
		private static Task<Sdk.Service.Actions.Lookup.LookupValuesResult> Lookup(ServiceRig rig, string id, params string[] lookup_values)
		{
			var lookup = rig.Actions.Create<ILookup>(id);
			// Settings asserts that the definitions call returned true before it sets any value,
			// so a provider whose definitions fail stops the test here.
			var settings = ServiceRig.Settings(s => lookup.SettingDefinitions(rig.Context, s), lookup_values);
			return lookup.LookupValuesAsync(rig.Context, rig.Connection, rig.Authorisation, settings, CancellationToken.None);
		}

		private static Task<SearchNodesResult> Search(ServiceRig rig, string id, SearchQuery query, params string[] search_values)
		{
			var search = rig.Actions.Create<ISearch>(id);
			var settings = ServiceRig.Settings(s => search.SettingDefinitions(rig.Context, s), search_values);
			return search.SearchNodesAsync(rig.Context, rig.Connection, rig.Authorisation, settings, query, null, CancellationToken.None);
		}

		/// <summary>
		/// Each tuple becomes one SearchFilter, kept in the order given, and joined_by joins all of
		/// them; with no tuples the query has no filters, so any additional filter alone decides
		/// the nodes.
		/// </summary>
		private static SearchQuery Query(LogicalOperators joined_by, params (string field, FilterOperators op, string value)[] filters)
		{
			var query = new SearchQuery { Operator = joined_by };
			foreach (var (field, op, value) in filters)
			{
				query.Filters.Add(new SearchFilter { FieldId = field, Operator = op, Value = value });
			}
			return query;
		}

		[Fact]
		public async Task LookupAppliesTheFilterAndFormatsAndMaxResultsZeroFetchesEveryPage()
		{
			var rig = new ServiceRig();

			// The formats use braces to name record fields, including a slash path into a nested
			// object, so the single matching supplier shows as "Telco Direct (SUP002)" and its
			// value is its UID and ABN joined by a bar.
			var supplier = await Lookup(rig, "Supplier", "LookupFilter", "BuyingDetails/ABN eq '33 102 417 032'", "DisplayValueFormat", "{Name} ({DisplayID})", "OutputValueFormat", "{UID}|{BuyingDetails/ABN}");
			// MaxResults 2 keeps the first two non-header accounts by name, while 0 removes the
			// limit; with ten records per page Clearwater's 17 accounts fill two pages, so a count
			// of 17 shows that the second page was fetched.
			var limited = await Lookup(rig, "Account", "LookupFilter", "IsHeader eq false", "MaxResults", "2");
			var all = await Lookup(rig, "Account", "MaxResults", "0");

			Assert.Equal(StatusCodes.Success, supplier.StatusCode);
			var telco = Assert.Single(supplier.Values);
			Assert.Equal("Telco Direct (SUP002)", telco.Name);
			Assert.Equal("354cdf1e-03c0-5167-91c2-5bf16a47c20e|33 102 417 032", telco.Value);
			Assert.Equal(new[] { "Cheque Account", "Undeposited Funds" }, limited.Values.Select(value => value.Name));
			Assert.Equal(17, all.Values.Count);
			// Comparing the names with a sorted copy of themselves checks that the two fetched
			// pages come back as one list in name order.
			Assert.Equal(all.Values.Select(value => value.Name).OrderBy(name => name), all.Values.Select(value => value.Name));
		}

		[Fact]
		public async Task SearchListsItsTypeAndFindsNodesByFiltersJoinedByOrAndAndWithinTheAdditionalFilter()
		{
			var rig = new ServiceRig();
			var search = rig.Actions.Create<ISearch>("Account");
			var settings = ServiceRig.Settings(s => search.SettingDefinitions(rig.Context, s));
			// The additional filter narrows every query to non-header accounts. DisplayFields
			// become the result's properties in the listed order, and OutputColumnsFields are
			// added to each node's values without becoming properties.
			var fields = new[] { "AdditionalFilter", "IsHeader eq false", "DisplayFields", "Name,TaxCode/Code", "OutputColumnsFields", "UID,DisplayID" };

			var types = await search.GetSearchTypesAsync(rig.Context, rig.Connection, rig.Authorisation, settings, CancellationToken.None);
			// Joined by Or, a node matches on any filter: the two Trade accounts match StartsWith
			// and Undeposited Funds matches EndsWith, and the non-header filter still applies.
			var or = await Search(rig, "Account", Query(LogicalOperators.Or, ("Name", FilterOperators.StartsWith, "Trade"), ("Name", FilterOperators.EndsWith, "Funds"), ("DisplayID", FilterOperators.Equals, "1-0000")), fields);
			// Joined by And, a node needs an "e" in its name and level 2, on top of the additional
			// filter.
			var and = await Search(rig, "Account", Query(LogicalOperators.And, ("Name", FilterOperators.Contains, "e"), ("Level", FilterOperators.Equals, "2")), fields);

			Assert.Equal(StatusCodes.Good, types.StatusCode);
			var type = Assert.Single(types.SearchTypes);
			Assert.Equal(("CompanyFile", "Accounts"), (type.Id, type.Name));
			Assert.Equal(StatusCodes.Good, or.StatusCode);
			Assert.Equal(new[] { "Trade Creditors", "Trade Debtors", "Undeposited Funds" }, or.Nodes.Select(node => node.Name));
			Assert.Equal(new[] { "Name", "TaxCode/Code" }, or.Properties.Select(property => property.Id));
			// The path "TaxCode/Code" is shown as "Tax Code - Code": each segment is split into
			// words and the segments are joined by a dash.
			Assert.Equal("Tax Code - Code", or.Properties[1].DisplayName);
			// Index 1 is Trade Debtors, given the order asserted above; its node id is its UID,
			// which also appears as the UID output column.
			var debtors = or.Nodes[1];
			Assert.Equal("66ca3f87-c1a8-5deb-805f-22d0608a9931", debtors.Id);
			Assert.Equal("N-T", debtors.Properties["TaxCode/Code"]);
			Assert.Equal("1-1300", debtors.Properties["DisplayID"]);
			Assert.Equal(debtors.Id, debtors.Properties["UID"]);
			Assert.Equal(new[] { "Freight Paid", "Installation Income", "Sales" }, and.Nodes.Select(node => node.Name));
		}

		[Fact]
		public async Task SearchWritesTypedEqualsLiteralsAndTheAdditionalFilterAloneAndMaxResultsZeroFetchesEveryPage()
		{
			var rig = new ServiceRig();

			// Each Equals value must be written as a literal of its field's type, so that the one
			// bill matches; the property types asserted below show which type each field has.
			var typed = await Search(rig, "PurchaseBill", Query(LogicalOperators.And, ("TotalAmount", FilterOperators.Equals, "99"), ("Date", FilterOperators.Equals, "2024-03-01"), ("IsTaxInclusive", FilterOperators.Equals, "false"), ("Supplier/UID", FilterOperators.Equals, "354cdf1e-03c0-5167-91c2-5bf16a47c20e")), "DisplayFields", "Number,TotalAmount,Date,IsTaxInclusive");
			// "ninety" cannot be read as a number, so the search returns BadUnexpectedError and a
			// message instead of throwing.
			var unparsable = await Search(rig, "PurchaseBill", Query(LogicalOperators.And, ("TotalAmount", FilterOperators.Equals, "ninety")), "DisplayFields", "Number");
			// With no filters, the additional filter alone returns the four level 1 accounts in
			// name order.
			var additional_only = await Search(rig, "Account", Query(LogicalOperators.And), "AdditionalFilter", "Level eq 1");
			// A single Or filter still combines with the additional filter, which leaves only
			// Telephone.
			var one_filter = await Search(rig, "Account", Query(LogicalOperators.Or, ("Name", FilterOperators.StartsWith, "Tele")), "AdditionalFilter", "IsHeader eq false");
			var limited = await Search(rig, "Account", Query(LogicalOperators.And), "MaxResults", "5");
			// As in the lookup test, 0 fetches both pages and returns all 17 accounts, while 5
			// stops at five.
			var all = await Search(rig, "Account", Query(LogicalOperators.And), "MaxResults", "0");

			var bill = Assert.Single(typed.Nodes);
			Assert.Equal(new[] { "00000021", "99", "2024-03-01T00:00:00", "false" }, new[] { "Number", "TotalAmount", "Date", "IsTaxInclusive" }.Select(id => bill.Properties[id]));
			Assert.Equal(new[] { NodePropertyTypes.String, NodePropertyTypes.Float, NodePropertyTypes.DateTime, NodePropertyTypes.Boolean }, typed.Properties.Select(property => property.Type).ToArray());
			Assert.Equal(StatusCodes.BadUnexpectedError, unparsable.StatusCode);
			Assert.StartsWith("SearchNodesAsync Ex: ", unparsable.Message);
			Assert.Equal(new[] { "Assets", "Expenses", "Income", "Liabilities" }, additional_only.Nodes.Select(node => node.Name));
			Assert.Equal("Telephone", Assert.Single(one_filter.Nodes).Name);
			Assert.Equal(5, limited.Nodes.Count);
			Assert.Equal(17, all.Nodes.Count);
		}

		[Fact]
		public async Task LookupSearchAndUploadWithoutACloudTokenAskForInteractiveAuthorisation()
		{
			// These pairs override the rig's defaults: a cloud ServiceURL with a developer key and
			// redirect, used with an authorisation that holds no token, makes all three actions
			// return BadUserCredentials and ask for interactive authorisation.
			var rig = new ServiceRig("ServiceURL", "https://api.myob.com/accountright", "DeveloperKey", "developer-key", "RedirectUri", "http://localhost/callback");

			var lookup = await Lookup(rig, "Account");
			var search = await Search(rig, "Account", Query(LogicalOperators.And));
			// The upload fills no fields and still gets the same answer.
			var upload = await rig.Upload("SpendMoney", fields => { }, new DocumentReferences());

			Assert.Equal((StatusCodes.BadUserCredentials, true), (lookup.StatusCode, lookup.InteractiveAuthorisationRequired));
			Assert.Equal((StatusCodes.BadUserCredentials, true), (search.StatusCode, search.InteractiveAuthorisationRequired));
			Assert.Equal((StatusCodes.BadUserCredentials, true), (upload.StatusCode, upload.InteractiveAuthorisationRequired));
		}
	}
}
