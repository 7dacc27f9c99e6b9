/*
 * Runs the PurchaseBillBasic and SalesInvoiceBasic uploads, whose extra settings decide which
 * "Line: " and "Payment: " custom fields they offer. Each test adds those fields as a host would,
 * fills them either with CSV column headers or with numbered line values, runs the upload, and
 * reads back the bill or invoice and any payment. A per-instance temporary folder holds the CSV
 * file and is deleted in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;
using MYOB.AccountRight.SDK.Services.Purchase;
using MYOB.AccountRight.SDK.Services.Sale;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Hosting;
using Xunit;

namespace PriraTor.Connectors.MyobAccountRight.Tests
{
	/// <summary>
	/// The Basic uploads take their lines from a CSV index file whose columns the "Line: " fields name.
	/// </summary>
	public class ClientBasicUploadTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own folder; Dispose
		/// removes it and its contents.
		/// </summary>
		private readonly string _folder = Path.Combine(Path.GetTempPath(), "basic-upload-" + Guid.NewGuid().ToString("N"));

		public ClientBasicUploadTests()
		{
			Directory.CreateDirectory(_folder);
		}

		public void Dispose()
		{
			Directory.Delete(_folder, true);
		}

		private string WriteCsv(params string[] lines)
		{
			// Always the same file name, so a second call in one test overwrites the first; the
			// first line written is the header that the "Line: " fields refer to.
			string path = Path.Combine(_folder, "lines.csv");
			File.WriteAllLines(path, lines);
			return path;
		}

		/// <summary>
		/// The custom fields the upload offers for its settings, added to the field set as a host does.
		/// </summary>
		private static string[] AddCustomFields(ClientUploadHost host)
		{
			var custom = new CustomFields();
			host.Upload.GetCustomUploadFields(host.Context, host.Connection, host.Settings, host.Fields, custom);
			foreach (var field in custom.Fields)
			{
				host.Fields.SetValue(field.Name, field.DefaultValue);
			}

			return custom.Fields.Select(field => field.Name).ToArray();
		}

		[Fact]
		public void BasicPurchaseBillTakesItsLinesFromTheCsvIndexFile()
		{
			var host = new ClientUploadHost("PurchaseBillBasic", "BillType", "Service", "PayBill", "false");
			Assert.Same(ActionResult.Success, host.BuiltinResult);
			// A Service bill with PayBill false offers exactly one custom field.
			Assert.Equal(new[] { "Line: Account" }, AddCustomFields(host));
			// The row with Skip "Y" is dropped, the "$45.50" amount is parsed, and an empty Job
			// cell leaves no job; 190.00 + 45.50 gives the 235.50 gross total filled below.
			string csv = WriteCsv("Text,Ledger,Tax,Amount,Skip,Job", "Toner,6-1100,GST,190.00,N,110", "Not this one,6-1100,GST,1.00,Y,", "Phone line,6-1200,FRE,$45.50,,");
			ClientUploadHost.Fill(host.Fields, "Supplier", ClientPurchaseBillUploadTests.HARBOUR, "Invoice Number", "HOS-990", "Invoice Date", "2024-04-08",
				"Gross Total", "235.50", "Line Items Index Path", csv,
				"Line: Description", "Text", "Line: Account", "Ledger", "Line: Tax Code", "Tax", "Line: Total", "Amount", "Line: Skip Line", "Skip", "Line: Job", "Job");

			Assert.Same(ActionResult.Success, host.Run());

			var bill = host.Read<ServiceBillService, ServiceBill>(host.ReferenceUid("BillUid"));
			Assert.Equal(Guid.Parse(ClientPurchaseBillUploadTests.HARBOUR), bill.Supplier.UID);
			Assert.Equal(235.50m, bill.TotalAmount);
			// Is Tax Inclusive was never filled, yet the bill is expected to come out tax
			// inclusive.
			Assert.True(bill.IsTaxInclusive);
			Assert.Equal(bill.Number, host.References.Items.Single(item => item.Id == "BillNumber").Value);
			var lines = bill.Lines.ToArray();
			Assert.Equal(new[] { "Toner", "Phone line" }, lines.Select(line => line.Description));
			Assert.Equal(new[] { 190.00m, 45.50m }, lines.Select(line => line.Total));
			Assert.Equal(Guid.Parse(ClientPurchaseBillUploadTests.STATIONERY), lines[0].Account.UID);
			Assert.Equal(Guid.Parse(ClientPurchaseBillUploadTests.JOB_110), lines[0].Job.UID);
			Assert.Null(lines[1].Job);
			// The second row's FRE tax code resolves to its own UID.
			Assert.Equal(Guid.Parse("308a82dd-2b72-5b94-97b9-b0da189168ce"), lines[1].TaxCode.UID);
		}

		[Fact]
		public void BasicPurchaseBillWithoutAnIndexFileTakesNumberedLineFieldsAndIsPaid()
		{
			var host = new ClientUploadHost("PurchaseBillBasic", "BillType", "Item", "PayBill", "true");
			// With PayBill true the custom fields include the payment ones.
			Assert.Contains("Payment: Account", AddCustomFields(host));
			// Without an index file the values go in the fields: the bare "Line: " set is the
			// first line, "Line[2]: " the second, and "Line[3]: " is skipped, so 20.00 + 40.00
			// gives the 60.00 gross.
			ClientUploadHost.Fill(host.Fields, "Supplier", ClientPurchaseBillUploadTests.HARBOUR, "Invoice Number", "HOS-991", "Invoice Date", "2024-04-08", "Gross Total", "60.00",
				"Line[2]: Description", "Toner", "Line[2]: Inventory Item", "TONER-01", "Line[2]: Tax Code", "GST", "Line[2]: Total", "40.00",
				"Line: Description", "Paper", "Line: Inventory Item", "PAPER-A4", "Line: Tax Code", "GST", "Line: Total", "20.00", "Line: Bill Quantity", "2",
				"Line[3]: Description", "Chair", "Line[3]: Inventory Item", "CHAIR-01", "Line[3]: Total", "300.00", "Line[3]: Skip Line", "Y",
				"Payment: Account", ClientPurchaseBillUploadTests.CHEQUE_ACCOUNT, "Payment: Date", "2024-04-09", "Payment: Total", "60.00");

			Assert.Same(ActionResult.Success, host.Run());

			var bill_uid = host.ReferenceUid("BillUid");
			var lines = host.Read<ItemBillService, ItemBill>(bill_uid).Lines.ToArray();
			// Paper from the bare "Line: " fields comes first, then Toner from Line[2].
			Assert.Equal(new[] { "Paper", "Toner" }, lines.Select(line => line.Description));
			Assert.Equal(Guid.Parse(ClientPurchaseBillUploadTests.PAPER), lines[0].Item.UID);
			Assert.Equal(2m, lines[0].BillQuantity);
			var client = host.Client();
			// The payment is found by listing supplier payments and taking the one with a line on
			// this bill.
			var payment = client.ApiSession.CreateService<SupplierPaymentService>().GetRange(client.CompanyFile, null, client.Credentials).Items
				.Single(p => p.Lines.Any(l => l.Purchase.UID == bill_uid));
			Assert.Equal(60.00m, payment.AmountPaid);
		}

		[Fact]
		public void BasicSalesInvoiceTakesTimeBillingLinesFromTheCsvIndexFileAndIsPaid()
		{
			var host = new ClientUploadHost("SalesInvoiceBasic", "InvoiceType", "Time Billing");
			Assert.Same(ActionResult.Success, host.BuiltinResult);
			Assert.Contains("Line: Activity", AddCustomFields(host));
			// The second row's activity is given as code || name; both rows resolve to activity
			// UIDs.
			string csv = WriteCsv("Work,Hrs,Rate,Amount,Tax,Day", "CONSULT,2,100,200.00,GST,2024-04-09", "INSTALL || Installation,1.5,80,120.00,GST,2024-04-10");
			// Lines are tax exclusive here: 200.00 + 120.00 = 320.00, plus 10% GST gives the
			// 352.00 gross and payment.
			ClientUploadHost.Fill(host.Fields, "Customer", ClientSalesInvoiceUploadTests.BAYSIDE, "Invoice Date", "2024-04-10", "Gross Total", "352.00",
				"Is Tax Inclusive", "N", "Monthly Charge For Late Payment", "1.5", "Line Items Index Path", csv,
				"Line: Activity", "Work", "Line: Hours", "Hrs", "Line: Rate", "Rate", "Line: Total", "Amount", "Line: Tax Code", "Tax", "Line: Date", "Day",
				"Payment: Account", ClientPurchaseBillUploadTests.CHEQUE_ACCOUNT, "Payment: Date", "2024-04-11", "Payment: Total", "352.00", "Payment: Method", "EFT");

			Assert.Same(ActionResult.Success, host.Run());

			var invoice_uid = host.ReferenceUid("InvoiceUid");
			var invoice = host.Read<TimeBillingInvoiceService, TimeBillingInvoice>(invoice_uid);
			Assert.Equal(Guid.Parse(ClientSalesInvoiceUploadTests.BAYSIDE), invoice.Customer.UID);
			Assert.Equal((352.00m, 1.5), (invoice.TotalAmount, invoice.Terms.MonthlyChargeForLatePayment));
			Assert.Equal(invoice.Number, host.References.Items.Single(item => item.Id == "InvoiceNumber").Value);
			var lines = invoice.Lines.ToArray();
			// The first activity is checked against the shared CONSULT constant, the second
			// against its own UID.
			Assert.Equal(new[] { ClientSalesInvoiceUploadTests.CONSULT, "57925c71-fbc9-57b5-865a-2b47b932108f" }, lines.Select(line => line.Activity.UID.ToString()));
			Assert.Equal(new decimal?[] { 2m, 1.5m }, lines.Select(line => line.Hours));
			Assert.Equal(new DateTime?(new DateTime(2024, 4, 9)), lines[0].Date);
			Assert.Equal(120.00m, lines[1].Total);
			// Checks the 352.00 payment on this invoice through the sales invoice tests' helper.
			ClientSalesInvoiceUploadTests.AssertPaid(host, invoice_uid, 352.00m);
		}
	}
}
