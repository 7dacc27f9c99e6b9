/*
 * Runs the PurchaseBill upload for each bill type, for a purchase order picked in its search
 * dialog, and for a payment the server refuses. Each case fills the header, line and payment field
 * sets, runs the upload, reads the bill back by the BillUid reference, and for paid bills finds
 * the supplier payment by its line on that bill. The UID constants here are shared with the other
 * upload tests.
 */
using System;
using System.Linq;
using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;
using MYOB.AccountRight.SDK.Services.Purchase;
using System.Windows.Forms;
using PriraTor.Connectors.MyobAccountRight.Forms;
using PriraTor.Connectors.Sdk.Client;
using Xunit;

namespace PriraTor.Connectors.MyobAccountRight.Tests
{
	public class ClientPurchaseBillUploadTests
	{
		/// <summary>
		/// UIDs of records on the server that the field values are expected to resolve to; the
		/// other upload test classes use them too.
		/// </summary>
		internal const string HARBOUR = "af4497eb-3603-51ad-a011-df7db32e6641";
		internal const string CHEQUE_ACCOUNT = "1699ce6a-74c2-5e31-9cd6-96b61b7b0aee";
		internal const string STATIONERY = "8ced18c6-41c3-5c0b-9cea-e94e8a2c5891";
		internal const string GST = "d6aa9c4f-5627-59ef-93a4-80f36d89f031";
		internal const string JOB_110 = "e52e5ff9-e4d5-5a18-a187-fab3d7176917";
		internal const string PAPER = "35c9e199-c107-5b48-a52d-5acf87ce0f5c";

		[Theory]
		[InlineData("Item", "Inventory Item", "PAPER-A4")]
		[InlineData("Miscellaneous", "Account", "6-1100")]
		[InlineData("Professional", "Account", "6-1100 || Stationery")]
		[InlineData("Service", "Account", STATIONERY)]
		public void EachBillTypeUploadsWithItsLinesAndIsPaid(string bill_type, string line_field, string line_value)
		{
			var host = new ClientUploadHost("PurchaseBill", "BillType", bill_type, "PayBill", "true");
			// Run returns the same True result as the upload's built-in result.
			Assert.Same(ActionResult.True, host.BuiltinResult);
			ClientUploadHost.Fill(host.Fields, "Supplier", HARBOUR, "Invoice Number", "HOS-881", "Invoice Date", "2024-04-02",
				"Net Total", "100.00", "Tax Total", "10.00", "Gross Total", "$110.00", "Is Tax Inclusive", "N");
			host.AddSet("Line Items", "Line Item 1", "Line Item", line_field, line_value, "Description", "Copy paper",
				"Tax Code", "GST", "Job", "110", "Total", "100.00", "Bill Quantity", "10", "Unit Price", "10");
			// The Payment field set makes the upload also record a supplier payment for the bill.
			ClientUploadHost.Fill(host.Fields.FieldSets["Payment"], "Account", CHEQUE_ACCOUNT, "Date", "2024-04-03", "Total", "110.00", "Memo", "Paid HOS-881");

			Assert.Same(ActionResult.True, host.Run());

			var bill_uid = host.ReferenceUid("BillUid");
			var bill = host.Read<BillService, Bill>(bill_uid);
			Assert.Equal(Guid.Parse(HARBOUR), bill.Supplier.UID);
			Assert.Equal("HOS-881", bill.SupplierInvoiceNumber);
			Assert.Equal(110m, bill.TotalAmount);
			Assert.False(bill.IsTaxInclusive);
			Assert.Equal(bill.Number, host.References.Items.Single(item => item.Id == "BillNumber").Value);
			Assert.False(string.IsNullOrEmpty(bill.Number));

			// Whatever the bill type, exactly one line is expected, checked through the base
			// BillLine.
			BillLine line = ReadLines(host, bill_type, bill_uid).Single();
			Assert.Equal("Copy paper", line.Description);
			Assert.Equal(100m, line.Total);
			Assert.Equal(Guid.Parse(GST), line.TaxCode.UID);
			Assert.Equal(Guid.Parse(JOB_110), line.Job.UID);

			var client = host.Client();
			// The payment is the one supplier payment with a line on this bill.
			var payment = client.ApiSession.CreateService<SupplierPaymentService>().GetRange(client.CompanyFile, null, client.Credentials).Items
				.Single(p => p.Lines.Any(l => l.Purchase.UID == bill_uid));
			Assert.Equal(Guid.Parse(CHEQUE_ACCOUNT), payment.Account.UID);
			Assert.Equal(Guid.Parse(HARBOUR), payment.Supplier.UID);
			Assert.Equal(110m, payment.AmountPaid);
		}

		[Fact]
		public void APurchaseOrderPickedInItsSearchDialogIsConvertedToABill()
		{
			var host = new ClientUploadHost("PurchaseBill", "BillType", "Item", "PayBill", "false");
			// Filled by the dialog callback and checked only after the upload has run.
			var offered = new string[0];
			var harbour_orders = -1;
			DialogDriver.OnNextDialog<PurchaseOrderSearch_Form>(form =>
			{
				// Only text members are offered; a link's member is searched as the order's own are.
				var field_combo = DialogDriver.Find<ComboBox>(form, "fieldComboBox");
				var grid = DialogDriver.Find<DataGridView>(form, "grid");
				offered = field_combo.Items.Cast<string>().ToArray();
				field_combo.SelectedItem = "Supplier.Name";
				DialogDriver.Find<TextBox>(form, "searchTextBox").Text = "Harbour";
				DialogDriver.Find<Button>(form, "searchButton").PerformClick();
				// Searching Supplier.Name for "Harbour" is expected to list two orders.
				harbour_orders = grid.Rows.Count;
				field_combo.SelectedItem = "Number";
				DialogDriver.Find<TextBox>(form, "searchTextBox").Text = "1003";
				DialogDriver.Find<Button>(form, "searchButton").PerformClick();
				// After searching numbers for "1003", the first row is picked.
				grid.CurrentCell = grid.Rows[0].Cells[0];
				DialogDriver.Find<Button>(form, "okButton").PerformClick();
			});
			string order = "";

			// Browsing the field opens the search dialog and writes the picked order number into
			// order.
			Assert.Same(ActionResult.Ok, host.Browse(host.Fields, "Convert Purchase Order To Bill", ref order));
			ClientUploadHost.Fill(host.Fields, "Convert Purchase Order To Bill", order, "Invoice Number", "TD-60120", "Invoice Date", "2024-04-05");
			// No supplier or lines are filled; they come from the converted order.
			Assert.Same(ActionResult.True, host.Run());

			// Read as a professional bill although BillType was Item.
			var bill = host.Read<ProfessionalBillService, ProfessionalBill>(host.ReferenceUid("BillUid"));
			Assert.Equal(new[] { "Number", "Supplier.Name" }, offered);
			Assert.Equal(2, harbour_orders);
			Assert.Equal("PO-1003", order);
			Assert.Equal(Guid.Parse("8f495115-18c2-5560-81ce-bfeba886ab29"), bill.Order.UID);
			Assert.Equal(Guid.Parse("354cdf1e-03c0-5167-91c2-5bf16a47c20e"), bill.Supplier.UID);
			Assert.Equal("TD-60120", bill.SupplierInvoiceNumber);
			Assert.Equal(new DateTime(2024, 4, 5), bill.Date);
			// Supplier, total and line account are expected to come from PO-1003.
			Assert.Equal(97.9m, bill.TotalAmount);
			Assert.Equal(Guid.Parse("6a2d9464-97c7-5d28-9de9-d5694df6f1f4"), bill.Lines.Single().Account.UID);
			Assert.Equal(bill.Number, host.References.Items.Single(item => item.Id == "BillNumber").Value);
		}

		[Fact]
		public void APaymentRefusedByTheServerFailsTheUploadButKeepsTheBill()
		{
			var host = new ClientUploadHost("PurchaseBill", "BillType", "Service");
			ClientUploadHost.Fill(host.Fields, "Supplier", HARBOUR, "Invoice Number", "HOS-882", "Invoice Date", "2024-04-02", "Gross Total", "11.00");
			host.AddSet("Line Items", "Line Item 1", "Line Item", "Account", "6-1100", "Tax Code", "GST", "Total", "11.00");
			// The server is expected to refuse a payment from this account.
			ClientUploadHost.Fill(host.Fields.FieldSets["Payment"], "Account", "165a5e73-a260-5c0a-96f7-31fbe4f1c9fc", "Date", "2024-04-03", "Total", "11.00");

			// A refused payment makes the run return False, yet the bill is already saved.
			Assert.Same(ActionResult.False, host.Run());

			Assert.Equal("HOS-882", host.Read<BillService, Bill>(host.ReferenceUid("BillUid")).SupplierInvoiceNumber);
			// The message names both the saved bill and the payment error.
			Assert.Equal("Bill uploaded okay, but payment failed with error: Supplier payment failed, check if the account is valid for this payment",
				host.Context.UserErrorMessages.Single());
		}

		private static BillLine[] ReadLines(ClientUploadHost host, string bill_type, Guid uid)
		{
			// Item bills are also checked for their item and quantity; the other types keep only
			// lines on the stationery account, and the caller's Single then requires exactly one.
			switch (bill_type)
			{
				case "Item":
					var item_line = host.Read<ItemBillService, ItemBill>(uid).Lines.Single();
					Assert.Equal(Guid.Parse(PAPER), item_line.Item.UID);
					Assert.Equal(10m, item_line.BillQuantity);
					return new BillLine[] { item_line };
				case "Miscellaneous":
					return host.Read<MiscellaneousBillService, MiscellaneousBill>(uid).Lines.Where(l => l.Account.UID == Guid.Parse(STATIONERY)).ToArray();
				case "Professional":
					return host.Read<ProfessionalBillService, ProfessionalBill>(uid).Lines.Where(l => l.Account.UID == Guid.Parse(STATIONERY)).ToArray();
				default:
					return host.Read<ServiceBillService, ServiceBill>(uid).Lines.Where(l => l.Account.UID == Guid.Parse(STATIONERY)).ToArray();
			}
		}
	}
}
