/*
 * Tests the ApiClient that the client connector's GetOrCreateClient hands out, against a local
 * AccountRightServer. Each test connects through Connect, which adds setting id and value pairs
 * after the defaults for Clearwater on the on-premise URL, then checks the returned data and how
 * often given messages appear in the captured log. The cases cover one-page versus all-page
 * queries, the in-memory cache of whole lists, which failures are retried and how often,
 * purchase-order conversion, and how the CompanyFile setting is matched by id or by name.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using MYOB.AccountRight.SDK;
using MYOB.AccountRight.SDK.Service;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.Sdk.Hosting;
using Xunit;

namespace PriraTor.Connectors.MyobAccountRight.Tests
{
	/// <summary>
	/// ApiClient on the server stand-in, got from the client connector as its providers get it.
	/// </summary>
	public class ApiClientTests
	{
		/// <summary>
		/// Id of the Clearwater file, which the retry test takes offline on the server; the company
		/// file theory also pairs this same GUID with Kestrel's name.
		/// </summary>
		private static readonly Guid CLEARWATER_ID = new Guid("9ed03dac-c6f9-5766-81a3-5ad772d52689");

		/// <summary>
		/// Loads a fresh connector on its own context, whose log is discarded; Connect then makes a
		/// second context, so the session's log comes from that one.
		/// </summary>
		private static Client.Connector LoadConnector()
		{
			var connector = new Client.Connector();
			connector.Load(TestHost.NewContext(out _));
			return connector;
		}

		/// <summary>
		/// Fresh server data, then the connector's GetOrCreateClient for Clearwater on the on-premise server,
		/// with the given setting values over those.
		/// </summary>
		private static HostContext Connect(Client.Connector connector, out ApiClient client, out StringWriter log, params string[] ids_and_values)
		{
			var context = TestHost.NewContext(out log);
			// The array alternates id then value, so every extra pair must come as two strings or
			// every later id and value slip out of step.
			var settings = TestHost.ConnectionSettings(s => connector.SettingDefinitions(context, s),
				new[] { "ServiceURL", TestHost.ON_PREMISE_URL, "Username", "Administrator", "CompanyFile", TestHost.CLEARWATER }.Concat(ids_and_values).ToArray());
			// The bool result is not checked here: on failure client stays null and the reason
			// lands in context.UserErrorMessages, which the callers assert on.
			connector.GetOrCreateClient(context, settings, out client);
			return context;
		}

		private static ApiClient Connect(out StringWriter log, params string[] ids_and_values)
		{
			var context = Connect(LoadConnector(), out var client, out log, ids_and_values);
			// Joining the user errors into the assert message makes a failed connection report why
			// it failed.
			Assert.True(client != null, string.Join("\n", context.UserErrorMessages));
			return client;
		}

		private static int Count(StringWriter log, string text)
		{
			// Regex.Escape makes the text literal, so the "?" in the log prefixes matches itself;
			// the count is of non-overlapping matches across the whole log.
			return Regex.Matches(log.ToString(), Regex.Escape(text)).Count;
		}

		[Fact]
		public void QueriesFetchOnePageUnlessAllPagesAreAsked()
		{
			var client = Connect(out var log);

			// Without fetch_all_pages only the first page comes back: 10 of the 17 accounts.
			Assert.Equal(10, client.GetAccounts("$orderby=DisplayID desc").Count);
			var all = client.GetAccounts("$orderby=DisplayID desc", fetch_all_pages: true).Select(a => a.DisplayID).ToList();
			Assert.Equal(17, all.Distinct().Count());
			// The ordinal comparison checks that pages are joined in server order, with no
			// re-sorting by the client.
			Assert.Equal(all.OrderByDescending(id => id, StringComparer.Ordinal), all);
			// 17 items at 10 a page take the first request plus exactly one follow-up, so one
			// "Fetching more items" entry.
			Assert.Equal(1, Count(log, "Fetching more items: GET /GeneralLedger/Account?"));
		}

		[Fact]
		public void CachedLookupsFetchTheWholeListOnceAndFilterItInMemory()
		{
			var client = Connect(out var log);
			// Counting this first-request message gives how many times the whole account list was
			// loaded from the server.
			const string FETCH = "Fetching items: GET /GeneralLedger/Account?";

			// The quote escaped in the first literal leaves the comma and its space in the second one.
			var found = client.GetAccounts("$filter=Name ne 'O''Brien'  and  Description eq 'Paper, toner and supplies'", use_cache: true);
			// Only one account matches, so the doubled quote and the doubled spaces around "and"
			// were parsed as the filter's syntax.
			Assert.Equal("6-1100", found.Single().DisplayID);
			Assert.Equal(1, Count(log, FETCH));
			// Even the cached load walks every page: one follow-up for the 17 accounts.
			Assert.Equal(1, Count(log, "Fetching more items"));

			// A bare $filter= in any case, or no query, is every cached item; the first filter was not cached.
			Assert.Equal(17, client.GetAccounts("$filter=", true).Count);
			Assert.Equal(17, client.GetAccounts("$FILTER=", true).Count);
			Assert.Equal(17, client.GetAccounts(null, true).Count);
			// The filter is still found after a preceding "$top=1&" parameter.
			Assert.Equal("1-1100", client.GetAccounts("$top=1&$filter=DisplayID eq '1-1100'", true).Single().DisplayID);
			// Still one load: every lookup since the first was served from the cache.
			Assert.Equal(1, Count(log, FETCH));

			Assert.Single(client.GetAccounts("$top=1&$filter=DisplayID eq '1-1100'", true, force_refresh: true));
			// force_refresh reloads the list, so the first-request message now shows twice.
			Assert.Equal(2, Count(log, FETCH));
		}

		[Fact]
		public void BaseCallRetriesOnlyWhatMayRecover()
		{
			// 504: one retry, then the error.
			var client = Connect(out var log);
			// The test expects every call to this file to fail with a gateway timeout while it is
			// marked offline.
			AccountRightServer.SetOffline(CLEARWATER_ID, true);
			var ex = Assert.Throws<ApiCommunicationException>(() => client.GetAccounts());
			Assert.Equal(HttpStatusCode.GatewayTimeout, ex.StatusCode);
			// "Retry 1 of 1" with no "Retry 2" pins the budget for a timeout at one retry.
			Assert.Equal(1, Count(log, "Retry 1 of 1"));
			Assert.Equal(0, Count(log, "Retry 2"));

			// 403 other than RateLimitError: no retry.
			client = Connect(out log, "Username", "Viewer");
			ex = Assert.Throws<ApiCommunicationException>(() => client.GetAccounts());
			Assert.Equal(HttpStatusCode.Forbidden, ex.StatusCode);
			Assert.Equal(0, Count(log, "Retry"));

			// 403 RateLimitError: retried after a back-off, and the call succeeds.
			client = Connect(out log);
			// With one request a second allowed, GetTaxCodes uses up the allowance, so the
			// GetAccounts that follows hits the rate limit.
			AccountRightServer.RequestsPerSecond = 1;
			client.GetTaxCodes();
			Assert.Equal(10, client.GetAccounts().Count);
			// The rate-limit case has a budget of three retries; the one back-off was enough and
			// no second retry was needed.
			Assert.Contains("Retry 1 of 3", log.ToString());
			Assert.Equal(0, Count(log, "Retry 2"));

			// 401 on the cloud: the session is invalidated (its token refreshed) and its caches cleared, one retry.
			client = Connect(out log, "ServiceURL", AccountRightServer.CLOUD_URL, "DeveloperKey", "key-1", "Username", "Nobody");
			ex = Assert.Throws<ApiCommunicationException>(() => client.GetAccounts());
			Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
			// (?s) lets "." span lines, so this checks the order of the three log messages across
			// the whole log.
			Assert.Matches("(?s)Invalidating OAuth session.*Retry 1 of 1.*Refreshing the expired OAuth token", log.ToString());
			Assert.Equal(0, Count(log, "Retry 2"));
			client.ApiSession.GetCompanyFiles();
			// The second "Getting company files" entry shows the list was fetched from the server
			// again after the 401.
			Assert.Equal(2, Count(log, "Getting company files"));
		}

		[Theory]
		[InlineData("PO-1001")]
		[InlineData("PO-1002")]
		[InlineData("PO-1003")]
		[InlineData("PO-1004")]
		public void PurchaseOrderOfEachLayoutConvertsToABill(string order_number)
		{
			var client = Connect(out _);
			var order = client.GetPurchaseOrders($"$filter=Number eq '{order_number}'").Single();

			// The callback edits the bill before it is saved; the error string doubles as the
			// assert message when conversion fails.
			Assert.True(client.ConvertPurchaseOrderToBill(order_number, b => b.SupplierInvoiceNumber = "S-" + order_number, out Guid uid, out string error), error);

			var bill = client.GetBillByUid(uid, out error);
			// One tuple comparison shows all six values on failure; the order and bill types are
			// different enums, so they are compared by name.
			Assert.Equal((order.UID, order.Supplier.UID, order.Number, order.TotalAmount, "S-" + order_number, order.OrderType.ToString()),
				(bill.Order.UID, bill.Supplier.UID, bill.Number, bill.TotalAmount, bill.SupplierInvoiceNumber, bill.BillType.ToString()));
		}

		[Fact]
		public void AConversionOfAnUnknownOrderNumberComesBackAsTheErrorMessage()
		{
			var client = Connect(out _);

			// The quote is escaped, so the number is looked for as it stands.
			Assert.False(client.ConvertPurchaseOrderToBill("PO'1001", b => { }, out Guid uid, out string error));
			// A failed conversion leaves the out uid as Guid.Empty.
			Assert.Equal(Guid.Empty, uid);
			Assert.Equal("Purchase order number not found: PO'1001", error);
			// Only the bill already on file remains, so the failed conversion created nothing.
			Assert.Single(client.GetPurchaseBills());
		}

		[Theory]
		[InlineData("kestrel consulting", "53765f96-d076-5f87-9907-82d4a2c12d7e", null)]
		[InlineData("Kestrel Consulting||9ed03dac-c6f9-5766-81a3-5ad772d52689", "9ed03dac-c6f9-5766-81a3-5ad772d52689", null)]
		[InlineData("Clearwater Trading||00000000-0000-0000-0000-000000000001", null, "00000000-0000-0000-0000-000000000001")]
		[InlineData("Nowhere Pty", null, "Nowhere Pty")]
		public void CompanyFileIsFoundByIdElseByName(string company_file, string expected_id, string not_found)
		{
			// The "CompanyFile" pair comes after the default one, so this value is the one used.
			var context = Connect(LoadConnector(), out var client, out _, "CompanyFile", company_file);

			// Cases: a lower-case name still matches; an id wins over the name beside it; an
			// unknown id is not retried by name and the error names the id; an unknown bare name
			// is reported as given.
			if (expected_id != null)
			{
				Assert.Equal(new Guid(expected_id), client.CompanyFile.Id);
			}
			else
			{
				Assert.Null(client);
				// The message must match exactly, including its "Login Ex: " prefix.
				Assert.Equal("Login Ex: Could not find company file " + not_found, context.UserErrorMessages.Single());
			}
		}
	}
}
