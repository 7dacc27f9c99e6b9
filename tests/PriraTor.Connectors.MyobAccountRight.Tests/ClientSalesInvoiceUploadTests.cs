/*
 * Uploads a sales invoice through the connector's SalesInvoice action for each invoice layout,
 * then reads the result back through the MYOB AccountRight SDK services. Each test builds a
 * ClientUploadHost and fills its header fields, one line item set and the Payment set. It runs the
 * upload and then reads the created invoice by the InvoiceUid reference that the upload writes.
 * ReadLine uses the layout's own invoice service so that fields only one layout has can be
 * checked, and AssertPaid finds the customer payment that lists the new invoice. A second test
 * drives the contact and activity search dialogs to check the value each browse returns.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using MYOB.AccountRight.SDK.Contracts.Version2;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;
using MYOB.AccountRight.SDK.Services.Sale;
using PriraTor.Connectors.MyobAccountRight.Forms;
using PriraTor.Connectors.Sdk.Client;
using Xunit;

namespace PriraTor.Connectors.MyobAccountRight.Tests
{
	public class ClientSalesInvoiceUploadTests
	{
		/// <summary>
		/// Customer uid typed into the Customer field; the invoice and its payment are both
		/// expected to carry it.
		/// </summary>
		internal const string BAYSIDE = "da7461bf-df42-579e-8914-f93ed31d8180";
		internal const string CONSULT = "2a265fa8-5594-5272-bb3e-3dc112644eef";
		private const string SAM_LEE = "c47eca43-1ebf-516c-bf07-f89555c80206";
		private const string SALES = "0608d74e-6355-58b1-a282-e48794c06d85";

		/// <summary>
		/// Each row gives the layout, the line field that links the line to a record, the text
		/// typed into it and the uid the saved line must link to. The Professional row types a
		/// code, then ' || ' and a name, yet still expects a single account uid back.
		/// </summary>
		[Theory]
		[InlineData("Item", "Inventory Item", "PAPER-A4", ClientPurchaseBillUploadTests.PAPER)]
		[InlineData("Miscellaneous", "Account", "4-1000", SALES)]
		[InlineData("Professional", "Account", "4-2000 || Installation Income", "d26175fb-c368-5965-bae4-4595cfcb7f16")]
		[InlineData("Service", "Account", "4-1000", SALES)]
		[InlineData("Time Billing", "Activity", "CONSULT", CONSULT)]
		public void EachLayoutUploadsWithItsLinesAndIsPaid(string layout, string line_field, string line_value, string linked_uid)
		{
			var host = new ClientUploadHost("SalesInvoice", "InvoiceType", layout);
			Assert.Same(ActionResult.Success, host.BuiltinResult);
			ClientUploadHost.Fill(host.Fields, "Customer", BAYSIDE, "Invoice Date", "2024-04-12", "Customer Purchase Order Number", "BC-801",
				"Sales Person", SAM_LEE, "Payment Is Due", "InAGivenNumberOfDays", "Balance Due Date", "14", "Invoice Delivery Status", "Email",
				"Net Total", "100.00", "Tax Total", "10.00", "Gross Total", "110.00", "Is Tax Inclusive", "N", "Monthly Charge For Late Payment", "2.5");
			// One line set carries the fields of every layout at once; ReadLine checks only the
			// ones that belong to the layout under test.
			host.AddSet("Line Items", "Line Item 1", "Line Item", line_field, line_value, "Description", "Fit-out work", "Tax Code", "GST",
				"Job", "110", "Total", "100.00", "Date", "2024-04-11", "Hours", "2", "Rate", "50", "Ship Quantity", "2", "Unit Price", "50");
			// The 110.00 payment equals the Gross Total, and AssertPaid later expects exactly that
			// amount received.
			ClientUploadHost.Fill(host.Fields.FieldSets["Payment"], "Account", ClientPurchaseBillUploadTests.CHEQUE_ACCOUNT, "Date", "2024-04-13", "Total", "110.00", "Method", "Cash");

			Assert.Same(ActionResult.Success, host.Run());

			// The upload reports the new invoice's uid and number through host.References; the uid
			// is what lets the test read the invoice back.
			var invoice_uid = host.ReferenceUid("InvoiceUid");
			var invoice = host.Read<InvoiceService, Invoice>(invoice_uid);
			Assert.Equal(Guid.Parse(BAYSIDE), invoice.Customer.UID);
			Assert.Equal(Guid.Parse(SAM_LEE), invoice.Salesperson.UID);
			Assert.Equal(TermsPaymentType.InAGivenNumberOfDays, invoice.Terms.PaymentIsDue);
			// Both terms values are compared as one tuple: 14 days and a 2.5 late charge, parsed
			// from the strings filled above.
			Assert.Equal((14, 2.5), (invoice.Terms.BalanceDueDate, invoice.Terms.MonthlyChargeForLatePayment));
			Assert.Equal(DocumentAction.Email, invoice.InvoiceDeliveryStatus);
			Assert.Equal(110m, invoice.TotalAmount);
			Assert.False(string.IsNullOrEmpty(invoice.Number));
			// The number the server gave the invoice must also appear as the InvoiceNumber
			// reference; Single fails if that reference is missing or added twice.
			Assert.Equal(invoice.Number, host.References.Items.Single(item => item.Id == "InvoiceNumber").Value);

			var line = ReadLine(host, layout, invoice_uid, out Guid? linked);
			Assert.Equal(Guid.Parse(linked_uid), linked);
			Assert.Equal("Fit-out work", line.Description);
			Assert.Equal(100m, line.Total);
			Assert.Equal(Guid.Parse(ClientPurchaseBillUploadTests.GST), line.TaxCode.UID);
			Assert.Equal(Guid.Parse(ClientPurchaseBillUploadTests.JOB_110), line.Job.UID);
			AssertPaid(host, invoice_uid, 110m);
		}

		[Fact]
		public void TheSalesPersonAndALineActivityArePickedInTheirSearchDialogs()
		{
			var host = new ClientUploadHost("SalesInvoice", "InvoiceType", "Time Billing");
			var line = host.AddSet("Line Items", "Line Item 1", "Line Item");
			// The handler must be registered before Browse opens the dialog, because it only runs
			// on an Application.Idle that finds a visible ContactSearch_Form.
			DialogDriver.OnNextDialog<ContactSearch_Form>(form => PickFirstByName(form, "Sam"));
			string sales_person = "";

			// Browse takes the value by ref and writes the picked contact's uid into it.
			Assert.Same(ActionResult.Success, host.Browse(host.Fields, "Sales Person", ref sales_person));
			Assert.Equal(SAM_LEE, sales_person);

			DialogDriver.OnNextDialog<ActivitySearch_Form>(form => PickFirstByName(form, "Consult"));
			string value = "";

			Assert.Same(ActionResult.Success, host.Browse(line, "Activity", ref value));
			Assert.Equal(CONSULT, value);
		}

		/// <summary>
		/// Searches the dialog's Name column, selects the first result row and presses OK; if the
		/// search finds nothing, Rows[0] throws.
		/// </summary>
		private static void PickFirstByName(Form form, string name)
		{
			DialogDriver.Find<ComboBox>(form, "fieldComboBox").SelectedItem = "Name";
			DialogDriver.Find<TextBox>(form, "searchTextBox").Text = name;
			DialogDriver.Find<Button>(form, "searchButton").PerformClick();
			var grid = DialogDriver.Find<DataGridView>(form, "grid");
			grid.CurrentCell = grid.Rows[0].Cells[0];
			DialogDriver.Find<Button>(form, "okButton").PerformClick();
		}

		internal static void AssertPaid(ClientUploadHost host, Guid invoice_uid, decimal amount)
		{
			var client = host.Client();
			// Reads all customer payments with a null query and requires exactly one that lists
			// the invoice, so a missing or duplicated payment fails Single.
			var payment = client.ApiSession.CreateService<CustomerPaymentService>().GetRange(client.CompanyFile, null, client.Credentials).Items
				.Single(p => p.Invoices.Any(i => i.UID == invoice_uid));
			Assert.Equal(Guid.Parse(BAYSIDE), payment.Customer.UID);
			Assert.Equal(Guid.Parse(ClientPurchaseBillUploadTests.CHEQUE_ACCOUNT), payment.Account.UID);
			Assert.Equal(amount, payment.AmountReceived);
		}

		/// <summary>
		/// Any layout other than the four named falls to the Time Billing service. Each branch
		/// requires a single line, sets linked to the uid of the line's item, account or activity
		/// (null when there is no link) and returns the line as the base InvoiceLine.
		/// </summary>
		private static InvoiceLine ReadLine(ClientUploadHost host, string layout, Guid uid, out Guid? linked)
		{
			switch (layout)
			{
				case "Item":
					var item_line = host.Read<ItemInvoiceService, ItemInvoice>(uid).Lines.Single();
					linked = item_line.Item?.UID;
					Assert.Equal(2m, item_line.ShipQuantity);
					return item_line;
				case "Miscellaneous":
					var miscellaneous_line = host.Read<MiscellaneousInvoiceService, MiscellaneousInvoice>(uid).Lines.Single();
					linked = miscellaneous_line.Account?.UID;
					return miscellaneous_line;
				case "Professional":
					var professional_line = host.Read<ProfessionalInvoiceService, ProfessionalInvoice>(uid).Lines.Single();
					linked = professional_line.Account?.UID;
					Assert.Equal(new DateTime(2024, 4, 11), professional_line.Date);
					return professional_line;
				case "Service":
					var service_line = host.Read<ServiceInvoiceService, ServiceInvoice>(uid).Lines.Single();
					linked = service_line.Account?.UID;
					return service_line;
				default:
					var time_line = host.Read<TimeBillingInvoiceService, TimeBillingInvoice>(uid).Lines.Single();
					linked = time_line.Activity?.UID;
					Assert.Equal(2m, time_line.Hours);
					Assert.Equal(50m, time_line.Rate);
					return time_line;
			}
		}
	}
}
