using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using MYOB.AccountRight.SDK;
using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;
using MYOB.AccountRight.SDK.Service;
using MYOB.AccountRight.SDK.Services;
using MYOB.AccountRight.SDK.Services.Purchase;
using MYOB.AccountRight.SDK.Services.Sale;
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
		private static readonly Guid CLEARWATER_ID = new Guid("9ed03dac-c6f9-5766-81a3-5ad772d52689");
		private static readonly Guid KESTREL_ID = new Guid("53765f96-d076-5f87-9907-82d4a2c12d7e");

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
			var settings = TestHost.ConnectionSettings(s => connector.SettingDefinitions(context, s),
				new[] { "ServiceURL", TestHost.ON_PREMISE_URL, "Username", "Administrator", "CompanyFile", TestHost.CLEARWATER }.Concat(ids_and_values).ToArray());
			connector.GetOrCreateClient(context, settings, out client);
			return context;
		}

		private static ApiClient Connect(out StringWriter log, params string[] ids_and_values)
		{
			var context = Connect(LoadConnector(), out var client, out log, ids_and_values);
			Assert.True(client != null, string.Join("\n", context.UserErrorMessages));
			return client;
		}

		private static T Read<S, T>(ApiClient client, Guid uid) where S : ReadableService<T> where T : class
		{
			return client.ApiSession.CreateService<S>().Get(client.CompanyFile, uid, client.Credentials);
		}

		private static int Count(StringWriter log, string text)
		{
			return Regex.Matches(log.ToString(), Regex.Escape(text)).Count;
		}

		[Fact]
		public void QueriesFetchOnePageUnlessAllPagesAreAsked()
		{
			var client = Connect(out var log);

			Assert.Equal(10, client.GetAccounts("$orderby=DisplayID desc").Count);
			var all = client.GetAccounts("$orderby=DisplayID desc", fetch_all_pages: true).Select(a => a.DisplayID).ToList();
			Assert.Equal(17, all.Distinct().Count());
			Assert.Equal(all.OrderByDescending(id => id, StringComparer.Ordinal), all);
			Assert.Equal(1, Count(log, "Fetching more items: GET /GeneralLedger/Account?"));
		}

		[Fact]
		public void CachedLookupsFetchTheWholeListOnceAndFilterItInMemory()
		{
			var client = Connect(out var log);
			const string FETCH = "Fetching items: GET /GeneralLedger/Account?";

			// The quote escaped in the first literal leaves the comma and its space in the second one.
			var found = client.GetAccounts("$filter=Name ne 'O''Brien'  and  Description eq 'Paper, toner and supplies'", use_cache: true);
			Assert.Equal("6-1100", found.Single().DisplayID);
			Assert.Equal(1, Count(log, FETCH));
			Assert.Equal(1, Count(log, "Fetching more items"));

			// A bare $filter= in any case, or no query, is every cached item; the first filter was not cached.
			Assert.Equal(17, client.GetAccounts("$filter=", true).Count);
			Assert.Equal(17, client.GetAccounts("$FILTER=", true).Count);
			Assert.Equal(17, client.GetAccounts(null, true).Count);
			Assert.Equal("1-1100", client.GetAccounts("$top=1&$filter=DisplayID eq '1-1100'", true).Single().DisplayID);
			Assert.Equal(1, Count(log, FETCH));

			Assert.Single(client.GetAccounts("$top=1&$filter=DisplayID eq '1-1100'", true, force_refresh: true));
			Assert.Equal(2, Count(log, FETCH));
		}

		[Fact]
		public void BaseCallRetriesOnlyWhatMayRecover()
		{
			// 504: one retry, then the error.
			var client = Connect(out var log);
			AccountRightServer.SetOffline(CLEARWATER_ID, true);
			var ex = Assert.Throws<ApiCommunicationException>(() => client.GetAccounts());
			Assert.Equal(HttpStatusCode.GatewayTimeout, ex.StatusCode);
			Assert.Equal(1, Count(log, "Retry 1 of 1"));
			Assert.Equal(0, Count(log, "Retry 2"));

			// 403 other than RateLimitError: no retry.
			client = Connect(out log, "Username", "Viewer");
			ex = Assert.Throws<ApiCommunicationException>(() => client.GetAccounts());
			Assert.Equal(HttpStatusCode.Forbidden, ex.StatusCode);
			Assert.Equal(0, Count(log, "Retry"));

			// 403 RateLimitError: retried after a back-off, and the call succeeds.
			client = Connect(out log);
			AccountRightServer.RequestsPerSecond = 1;
			client.GetTaxCodes();
			Assert.Equal(10, client.GetAccounts().Count);
			Assert.Contains("Retry 1 of 3", log.ToString());
			Assert.Equal(0, Count(log, "Retry 2"));

			// 401 on the cloud: the session is invalidated (its token refreshed) and its caches cleared, one retry.
			client = Connect(out log, "ServiceURL", AccountRightServer.CLOUD_URL, "DeveloperKey", "key-1", "Username", "Nobody");
			ex = Assert.Throws<ApiCommunicationException>(() => client.GetAccounts());
			Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
			Assert.Matches("(?s)Invalidating OAuth session.*Retry 1 of 1.*Refreshing the expired OAuth token", log.ToString());
			Assert.Equal(0, Count(log, "Retry 2"));
			client.ApiSession.GetCompanyFiles();
			Assert.Equal(2, Count(log, "Getting company files"));
		}

		[Theory]
		[InlineData(BillType.Item)]
		[InlineData(BillType.Miscellaneous)]
		[InlineData(BillType.Professional)]
		[InlineData(BillType.Service)]
		public void PurchaseBillOfEachLayoutReachesTheServer(BillType layout)
		{
			var client = Connect(out _);
			var telco = client.GetSuppliers("$filter=Name eq 'Telco Direct'").Single().UID;
			var telephone = client.GetAccounts("$filter=DisplayID eq '6-1200'").Single().UID;
			var toner = client.GetItems("$filter=Number eq 'TONER-01'").Single().UID;
			var invoice = new PurchaseInvoice { SupplierUID = telco, Date = new DateTime(2024, 4, 2), InvoiceNumber = "TD-60001", NetTotal = 80, TaxTotal = 8, GrossTotal = 88 };
			invoice.Items.Add(new PurchaseLineItem { Description = "Handset", Total = 80, AccountUID = telephone, ItemUID = toner, Quantity = 2, UnitPrice = 40 });

			Assert.True(client.UploadPurchaseInvoice(layout, invoice, out Guid uid, out string error), error);

			var bill = client.GetBillByUid(uid, out error);
			Assert.Equal(("TD-60001", telco, new DateTime(2024, 4, 2), 88m, PurchaseStatus.Open),
				(bill.SupplierInvoiceNumber, bill.Supplier.UID, bill.Date, bill.TotalAmount, bill.Status));
			// Stored under the layout's own route, with the link its lines carry.
			var line_link = layout switch
			{
				BillType.Item => Read<ItemBillService, ItemBill>(client, uid).Lines.Single().Item.UID,
				BillType.Miscellaneous => Read<MiscellaneousBillService, MiscellaneousBill>(client, uid).Lines.Single().Account.UID,
				BillType.Professional => Read<ProfessionalBillService, ProfessionalBill>(client, uid).Lines.Single().Account.UID,
				_ => Read<ServiceBillService, ServiceBill>(client, uid).Lines.Single().Account.UID,
			};
			Assert.Equal(layout == BillType.Item ? toner : telephone, line_link);
		}

		[Theory]
		[InlineData(InvoiceLayoutType.Item)]
		[InlineData(InvoiceLayoutType.Miscellaneous)]
		[InlineData(InvoiceLayoutType.Professional)]
		[InlineData(InvoiceLayoutType.Service)]
		[InlineData(InvoiceLayoutType.TimeBilling)]
		public void SalesInvoiceOfEachLayoutReachesTheServer(InvoiceLayoutType layout)
		{
			var client = Connect(out _);
			var bayside = client.GetCustomers("$filter=Name eq 'Bayside Cafe'").Single().UID;
			var sales = client.GetAccounts("$filter=DisplayID eq '4-1000'").Single().UID;
			var paper = client.GetItems("$filter=Number eq 'PAPER-A4'").Single().UID;
			var consult = client.GetActivities("$filter=DisplayID eq 'CONSULT'").Single().UID;
			var invoice = new SalesInvoice { CustomerUID = bayside, Date = new DateTime(2024, 4, 3), InvoiceNumber = "00000090", NetTotal = 150, TaxTotal = 15, GrossTotal = 165 };
			invoice.Items.Add(new SalesLineItem { Description = "Advice", Total = 150, AccountUID = sales, ItemUID = paper, ActivityUID = consult, Hours = 1.5m, Rate = 100 });

			Assert.True(client.UploadSalesInvoice(layout, invoice, out Guid uid, out string error), error);

			var stored = client.GetInvoiceByUid(uid, out error);
			Assert.Equal(("00000090", bayside, 165m, SaleStatus.Open), (stored.Number, stored.Customer.UID, stored.TotalAmount, stored.Status));
			var line_link = layout switch
			{
				InvoiceLayoutType.Item => Read<ItemInvoiceService, ItemInvoice>(client, uid).Lines.Single().Item.UID,
				InvoiceLayoutType.Miscellaneous => Read<MiscellaneousInvoiceService, MiscellaneousInvoice>(client, uid).Lines.Single().Account.UID,
				InvoiceLayoutType.Professional => Read<ProfessionalInvoiceService, ProfessionalInvoice>(client, uid).Lines.Single().Account.UID,
				InvoiceLayoutType.Service => Read<ServiceInvoiceService, ServiceInvoice>(client, uid).Lines.Single().Account.UID,
				_ => Read<TimeBillingInvoiceService, TimeBillingInvoice>(client, uid).Lines.Single().Activity.UID,
			};
			Assert.Equal(layout == InvoiceLayoutType.Item ? paper : layout == InvoiceLayoutType.TimeBilling ? consult : sales, line_link);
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

			Assert.True(client.ConvertPurchaseOrderToBill(order_number, b => b.SupplierInvoiceNumber = "S-" + order_number, out Guid uid, out string error), error);

			var bill = client.GetBillByUid(uid, out error);
			Assert.Equal((order.UID, order.Supplier.UID, order.Number, order.TotalAmount, "S-" + order_number, order.OrderType.ToString()),
				(bill.Order.UID, bill.Supplier.UID, bill.Number, bill.TotalAmount, bill.SupplierInvoiceNumber, bill.BillType.ToString()));
		}

		[Fact]
		public void RefusedUploadsAndConversionsComeBackAsTheErrorMessage()
		{
			var client = Connect(out _);
			var nobody = Guid.NewGuid();
			var bill = new PurchaseInvoice { SupplierUID = nobody, Date = new DateTime(2024, 4, 2), InvoiceNumber = "X-1" };
			Assert.False(client.UploadPurchaseInvoice(BillType.Service, bill, out Guid uid, out string error));
			Assert.Equal(Guid.Empty, uid);
			Assert.Contains($"-> Supplier: There is no Contact/Supplier with UID {nobody}", error);

			var assets = client.GetAccounts("$filter=DisplayID eq '1-0000'").Single().UID;
			var invoice = new SalesInvoice { CustomerUID = client.GetCustomers().First().UID, Date = new DateTime(2024, 4, 3), InvoiceNumber = "00000091" };
			invoice.Items.Add(new SalesLineItem { Description = "Fee", Total = 10, AccountUID = assets });
			Assert.False(client.UploadSalesInvoice(InvoiceLayoutType.Service, invoice, out uid, out error));
			Assert.Equal(Guid.Empty, uid);
			Assert.Contains("-> Lines[0].Account: 1-0000 Assets is a header account", error);

			// The quote is escaped, so the number is looked for as it stands.
			Assert.False(client.ConvertPurchaseOrderToBill("PO'1001", b => { }, out uid, out error));
			Assert.Equal("Purchase order number not found: PO'1001", error);

			Assert.Single(client.GetPurchaseBills());
			Assert.Single(client.GetSaleInvoices());
		}

		[Fact]
		public void SupplierPaymentIsPostedAgainstTheBill()
		{
			var client = Connect(out _);
			var bill = client.GetPurchaseBills("$filter=Number eq '00000021'").Single();
			var cheque = client.GetAccounts("$filter=DisplayID eq '1-1100'").Single().UID;
			var payment = new SupplierPaymentFields { SupplierUID = bill.Supplier.UID, AccountUID = cheque, Date = new DateTime(2024, 4, 5), Amount = 99m, Memo = "TD-55012" };

			Assert.True(client.PaySupplierBill(payment, bill.UID, out string error), error);

			var posted = client.ApiSession.CreateService<SupplierPaymentService>().GetRange(client.CompanyFile, "", client.Credentials).Items.Single();
			Assert.Equal((bill.Supplier.UID, cheque, 99m, bill.UID, 99m),
				(posted.Supplier.UID, posted.Account.UID, posted.AmountPaid, posted.Lines.Single().Purchase.UID, posted.Lines.Single().AmountApplied));

			// A 500 carries no detail, so the user is pointed at the account; other refusals keep the server's words.
			payment.AccountUID = client.GetAccounts("$filter=DisplayID eq '1-0000'").Single().UID;
			Assert.False(client.PaySupplierBill(payment, bill.UID, out error));
			Assert.Equal("Supplier payment failed, check if the account is valid for this payment", error);
			payment.AccountUID = cheque;
			var unknown = Guid.NewGuid();
			Assert.False(client.PaySupplierBill(payment, unknown, out error));
			Assert.Contains($"There is no Purchase/Bill or Purchase/Order with UID {unknown}", error);
		}

		[Theory]
		[InlineData("kestrel consulting", "53765f96-d076-5f87-9907-82d4a2c12d7e", null)]
		[InlineData("Kestrel Consulting||9ed03dac-c6f9-5766-81a3-5ad772d52689", "9ed03dac-c6f9-5766-81a3-5ad772d52689", null)]
		[InlineData("Clearwater Trading||00000000-0000-0000-0000-000000000001", null, "00000000-0000-0000-0000-000000000001")]
		[InlineData("Nowhere Pty", null, "Nowhere Pty")]
		public void CompanyFileIsFoundByIdElseByName(string company_file, string expected_id, string not_found)
		{
			var context = Connect(LoadConnector(), out var client, out _, "CompanyFile", company_file);

			if (expected_id != null)
			{
				Assert.Equal(new Guid(expected_id), client.CompanyFile.Id);
			}
			else
			{
				Assert.Null(client);
				Assert.Equal("Login Ex: Could not find company file " + not_found, context.UserErrorMessages.Single());
			}
		}

		[Fact]
		public void EqualConnectionsShareOneSessionUntilTheConnectorLoads()
		{
			var connector = LoadConnector();
			Connect(connector, out var first, out _);
			first.GetAccounts(null, use_cache: true);

			// Equal values in other settings, another context: the session, its company files and cached lookups are shared.
			Connect(connector, out var second, out var log);
			Assert.Same(first.ApiSession, second.ApiSession);
			Assert.Contains("Using cached company files", log.ToString());
			Assert.Equal(17, second.GetAccounts(null, true).Count);
			Assert.Equal(0, Count(log, "Fetching items"));

			Connect(connector, out var kestrel, out _, "CompanyFile", TestHost.KESTREL, "Password", "kestrel");
			Assert.Equal(KESTREL_ID, kestrel.CompanyFile.Id);
			Assert.NotSame(first.ApiSession, kestrel.ApiSession);

			connector.Load(TestHost.NewContext(out _));
			Connect(connector, out var reloaded, out log);
			Assert.NotSame(first.ApiSession, reloaded.ApiSession);
			Assert.Contains("Getting company files", log.ToString());
		}
	}
}
