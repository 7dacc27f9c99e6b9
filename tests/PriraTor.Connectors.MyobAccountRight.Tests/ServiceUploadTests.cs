/*
 * Runs the service connector's upload actions from start to finish. Each test fills the builtin
 * field sets through ServiceRig.Upload and checks the status. It then takes the new record's UID
 * from the DocumentReferences the upload wrote and reads the record back through the AccountRight
 * SDK to compare it with what was sent. The constants are UIDs of records in the server's shipped
 * data, used both as field values and as expected links. Each test builds its own rig, so the
 * server data is reloaded, which keeps the assigned numbers and the payment counts predictable.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MYOB.AccountRight.SDK.Contracts.Version2.Banking;
using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;
using MYOB.AccountRight.SDK.Services.Banking;
using MYOB.AccountRight.SDK.Services.Purchase;
using MYOB.AccountRight.SDK.Services.Sale;
using Newtonsoft.Json.Linq;
using PriraTor.Connectors.Sdk.Hosting;
using PriraTor.Connectors.Sdk.Service;
using Xunit;

namespace PriraTor.Connectors.MyobAccountRight.Tests
{
	/// <summary>
	/// The four service uploads, each from its builtin field sets to the record on the server.
	/// </summary>
	public class ServiceUploadTests
	{
		/// <summary>
		/// Some of these UIDs are given as field values; others appear only in assertions, where a
		/// code such as "6-1100" or "4-1000" is expected to resolve to them.
		/// </summary>
		private const string HARBOUR = "af4497eb-3603-51ad-a011-df7db32e6641";
		private const string TELCO = "354cdf1e-03c0-5167-91c2-5bf16a47c20e";
		private const string BAYSIDE = "da7461bf-df42-579e-8914-f93ed31d8180";
		private const string SAM_LEE = "c47eca43-1ebf-516c-bf07-f89555c80206";
		private const string CHEQUE_ACCOUNT = "1699ce6a-74c2-5e31-9cd6-96b61b7b0aee";
		private const string SALES = "0608d74e-6355-58b1-a282-e48794c06d85";
		private const string STATIONERY = "8ced18c6-41c3-5c0b-9cea-e94e8a2c5891";
		private const string GST = "d6aa9c4f-5627-59ef-93a4-80f36d89f031";
		private const string PAPER = "35c9e199-c107-5b48-a52d-5acf87ce0f5c";
		private const string CONSULT = "2a265fa8-5594-5272-bb3e-3dc112644eef";
		private const string MAINTENANCE_JOB = "dbabefca-2739-519c-b22b-f808488a7f76";

		/// <summary>
		/// names_and_values alternate field name and value and are set on the given field set only;
		/// an odd count reads past the end of the array.
		/// </summary>
		private static void Fill(FieldSet fields, params string[] names_and_values)
		{
			for (int i = 0; i < names_and_values.Length; i += 2)
			{
				fields.SetValue(names_and_values[i], names_and_values[i + 1]);
			}
		}

		/// <summary>
		/// Single throws unless exactly one reference has the id, so a missing or duplicated
		/// reference fails the test, and the value must parse as a Guid.
		/// </summary>
		private static Guid Reference(DocumentReferences references, string id)
		{
			return Guid.Parse(references.Items.Single(reference => reference.Id == id).Value);
		}

		/// <summary>
		/// The line's link (e.g. "Account.UID") as the server stored it.
		/// </summary>
		private static string Line(object record, int index, string path)
		{
			// Turning the record into a JObject lets one path, such as "Account.UID", reach a
			// line's link on any bill, invoice or transaction type.
			return (string)JObject.FromObject(record)["Lines"][index].SelectToken(path);
		}

		/// <summary>
		/// Each row pairs a bill type with the line field it links through: an inventory item by
		/// code, or an account given as a display id, as a display id with its name after "||", or
		/// as a UID. All three account forms must resolve to STATIONERY.
		/// </summary>
		[Theory]
		[InlineData("Item", "Inventory Item", "PAPER-A4", "Item.UID", PAPER)]
		[InlineData("Miscellaneous", "Account", "6-1100", "Account.UID", STATIONERY)]
		[InlineData("Professional", "Account", "6-1100 || Stationery", "Account.UID", STATIONERY)]
		[InlineData("Service", "Account", STATIONERY, "Account.UID", STATIONERY)]
		public async Task PurchaseBillUploadsEachBillTypeAndPaysTheBill(string bill_type, string line_field, string line_value, string line_link, string linked_uid)
		{
			var rig = new ServiceRig();
			var references = new DocumentReferences();

			var result = await rig.Upload("PurchaseBill", fields =>
			{
				Fill(fields, "Supplier", HARBOUR, "Invoice Number", "HOS-1001", "Invoice Date", "2024-04-15", "Net Total", "100.00", "Tax Total", "10.00", "Gross Total", "110.00", "Journal Memo", "Paper");
				// AddFieldSet creates the first line item under Line Items; Job "200" is expected
				// to link to MAINTENANCE_JOB.
				Fill(fields.FieldSets["Line Items"].AddFieldSet("Line Item 1", "Line Item"), line_field, line_value, "Tax Code", "GST", "Job", "200", "Total", "110.00");
				// With PayBill "true", the Payment set becomes a supplier payment that applies the
				// bill total to the new bill.
				Fill(fields.FieldSets["Payment"], "Account", CHEQUE_ACCOUNT, "Date", "2024-04-20", "Total", "110.00", "Memo", "Paid");
			}, references, "BillType", bill_type, "PayBill", "true");

			Assert.Equal(StatusCodes.Success, result.StatusCode);
			var uid = Reference(references, "BillUid");
			// The bill is read back with the service for its type; the default arm covers the
			// Service row.
			Bill bill = bill_type switch
			{
				"Item" => rig.Read<ItemBillService, ItemBill>(uid),
				"Miscellaneous" => rig.Read<MiscellaneousBillService, MiscellaneousBill>(uid),
				"Professional" => rig.Read<ProfessionalBillService, ProfessionalBill>(uid),
				_ => rig.Read<ServiceBillService, ServiceBill>(uid),
			};
			Assert.Equal((HARBOUR, "HOS-1001", new DateTime(2024, 4, 15), 110m, "Paper"), (bill.Supplier.UID.ToString(), bill.SupplierInvoiceNumber, bill.Date, bill.TotalAmount, bill.JournalMemo));
			Assert.Equal((linked_uid, GST, MAINTENANCE_JOB), (Line(bill, 0, line_link), Line(bill, 0, "TaxCode.UID"), Line(bill, 0, "Job.UID")));
			// The upload writes BillNumber next to BillUid, and the freshly loaded data makes the
			// assigned number a fixed value.
			Assert.Equal("00000022", references.Items.Single(reference => reference.Id == "BillNumber").Value);
			// Reading through the general BillService confirms that the server stored the BillType
			// that was asked for.
			Assert.Equal(bill_type, rig.Read<BillService, Bill>(uid).BillType.ToString());
			// Assert.Single needs exactly one supplier payment on the first page, the one PayBill
			// created.
			var payment = Assert.Single(rig.ReadAll<SupplierPaymentService, SupplierPayment>());
			Assert.Equal((HARBOUR, CHEQUE_ACCOUNT, 110m, "Paid"), (payment.Supplier.UID.ToString(), payment.Account.UID.ToString(), payment.AmountPaid, payment.Memo));
			Assert.Equal((uid, 110m), (payment.Lines.Single().Purchase.UID, payment.Lines.Single().AmountApplied));
		}

		[Fact]
		public async Task PurchaseBillConvertsAPurchaseOrderWithTheUploadedHeader()
		{
			var rig = new ServiceRig();
			var references = new DocumentReferences();

			// No line items are filled: the bill takes its supplier and its one line from purchase
			// order PO-1003, while the uploaded invoice number, date and comments set its header.
			var result = await rig.Upload("PurchaseBill", fields => Fill(fields, "Convert Purchase Order To Bill", "PO-1003", "Invoice Number", "TD-9001", "Invoice Date", "2024-04-16", "Comments", "Converted"), references);

			Assert.Equal(StatusCodes.Success, result.StatusCode);
			// No BillType setting is given here, and the bill is expected to read back as a
			// professional bill.
			var bill = rig.Read<ProfessionalBillService, ProfessionalBill>(Reference(references, "BillUid"));
			Assert.Equal((TELCO, "8f495115-18c2-5560-81ce-bfeba886ab29", "TD-9001", new DateTime(2024, 4, 16), "Converted"), (bill.Supplier.UID.ToString(), bill.Order.UID.ToString(), bill.SupplierInvoiceNumber, bill.Date, bill.Comment));
			Assert.Equal(("Network cabling, site visit", 89m), (bill.Lines.Single().Description, bill.Lines.Single().Total));
		}

		/// <summary>
		/// The Time Billing row links its line through an Activity code; the other rows follow the
		/// bill theory, using the Sales account.
		/// </summary>
		[Theory]
		[InlineData("Item", "Inventory Item", "PAPER-A4", "Item.UID", PAPER)]
		[InlineData("Miscellaneous", "Account", "4-1000", "Account.UID", SALES)]
		[InlineData("Professional", "Account", "4-1000", "Account.UID", SALES)]
		[InlineData("Service", "Account", SALES, "Account.UID", SALES)]
		[InlineData("Time Billing", "Activity", "CONSULT", "Activity.UID", CONSULT)]
		public async Task SalesInvoiceUploadsEachLayoutAndPaysTheInvoice(string layout, string line_field, string line_value, string line_link, string linked_uid)
		{
			var rig = new ServiceRig();
			var references = new DocumentReferences();

			var result = await rig.Upload("SalesInvoice", fields =>
			{
				// Balance Due Date arrives as the integer 14 in Terms.BalanceDueDate, and "Email"
				// maps to DocumentAction.Email.
				Fill(fields, "Customer", BAYSIDE, "Sales Person", SAM_LEE, "Invoice Date", "2024-04-18", "Customer Purchase Order Number", "BC-900", "Gross Total", "220.00", "Balance Due Date", "14", "Invoice Delivery Status", "Email", "Monthly Charge For Late Payment", "1.5");
				Fill(fields.FieldSets["Line Items"].AddFieldSet("Line Item 1", "Line Item"), line_field, line_value, "Tax Code", "GST", "Total", "220.00");
				// With PayInvoice "true", this set becomes a customer payment whose PaymentMethod
				// is "EFT" and which applies 220 to the new invoice.
				Fill(fields.FieldSets["Payment"], "Account", CHEQUE_ACCOUNT, "Date", "2024-04-25", "Total", "220.00", "Method", "EFT");
			}, references, "InvoiceType", layout, "PayInvoice", "true");

			Assert.Equal(StatusCodes.Successful, result.StatusCode);
			var uid = Reference(references, "InvoiceUid");
			Invoice invoice = layout switch
			{
				"Item" => rig.Read<ItemInvoiceService, ItemInvoice>(uid),
				"Miscellaneous" => rig.Read<MiscellaneousInvoiceService, MiscellaneousInvoice>(uid),
				"Professional" => rig.Read<ProfessionalInvoiceService, ProfessionalInvoice>(uid),
				"Service" => rig.Read<ServiceInvoiceService, ServiceInvoice>(uid),
				_ => rig.Read<TimeBillingInvoiceService, TimeBillingInvoice>(uid),
			};
			Assert.Equal((BAYSIDE, SAM_LEE, "BC-900", 220m, 14, 1.5, DocumentAction.Email), (invoice.Customer.UID.ToString(), invoice.Salesperson.UID.ToString(), invoice.CustomerPurchaseOrderNumber, invoice.TotalAmount, invoice.Terms.BalanceDueDate, invoice.Terms.MonthlyChargeForLatePayment, invoice.InvoiceDeliveryStatus));
			Assert.Equal((linked_uid, GST), (Line(invoice, 0, line_link), Line(invoice, 0, "TaxCode.UID")));
			// The InvoiceNumber reference is written next to InvoiceUid, and fresh data fixes its
			// value.
			Assert.Equal("00000052", references.Items.Single(reference => reference.Id == "InvoiceNumber").Value);
			var payment = Assert.Single(rig.ReadAll<CustomerPaymentService, CustomerPayment>());
			Assert.Equal((BAYSIDE, CHEQUE_ACCOUNT, 220m, "EFT"), (payment.Customer.UID.ToString(), payment.Account.UID.ToString(), payment.AmountReceived, payment.PaymentMethod));
			Assert.Equal((uid, 220m), (payment.Invoices.Single().UID, payment.Invoices.Single().AmountApplied));
		}

		[Fact]
		public async Task ReceiveMoneyInsertsTheTransactionWithItsLines()
		{
			var rig = new ServiceRig();
			var references = new DocumentReferences();

			var result = await rig.Upload("ReceiveMoney", fields =>
			{
				// Deposit to Account with "1-1100" links CHEQUE_ACCOUNT, and Is Tax Inclusive "Y"
				// is read as true.
				Fill(fields, "Desposit To", "Account", "Account", "1-1100", "Contact", BAYSIDE, "Receipt Number", "R-77", "Date", "2024-04-19", "Is Tax Inclusive", "Y", "Payment Method", "Cash", "Memo", "Deposit");
				// Line[1] already exists in the builtin Lines set, so it is filled in place rather
				// than added.
				Fill(fields.FieldSets["Lines"].FieldSets["Line[1]"], "Account", "4-1000", "Amount", "55.00", "Job", "200", "Tax Code", "GST", "Memo", "Counter sale");
			}, references);

			Assert.Equal(StatusCodes.Success, result.StatusCode);
			var txn = rig.Read<ReceiveMoneyTxnService, ReceiveMoneyTxn>(Reference(references, "TransactionUid"));
			Assert.Equal((CHEQUE_ACCOUNT, BAYSIDE, "R-77", new DateTime(2024, 4, 19), true, "Cash", "Deposit"), (txn.Account.UID.ToString(), txn.Contact.UID.ToString(), txn.ReceiptNumber, txn.Date, txn.IsTaxInclusive, txn.PaymentMethod, txn.Memo));
			Assert.Equal((SALES, 55m, MAINTENANCE_JOB, GST, "Counter sale"), (Line(txn, 0, "Account.UID"), txn.Lines[0].Amount, Line(txn, 0, "Job.UID"), Line(txn, 0, "TaxCode.UID"), txn.Lines[0].Memo));
		}

		[Fact]
		public async Task SpendMoneyInsertsTheTransactionWithItsLinesInNumberOrder()
		{
			var rig = new ServiceRig();
			var references = new DocumentReferences();

			var result = await rig.Upload("SpendMoney", fields =>
			{
				Fill(fields, "Pay From", "Account", "Account", "1-1100", "Contact", TELCO, "Date", "2024-04-21", "Memo", "Phone bill", "Payment Number", "CHQ-12", "Delivery Status", "Print", "StatementParticulars", "April");
				var lines = fields.FieldSets["Lines"];
				// Lines are added out of order, Line[10] before the builtin Line[1] and the added
				// Line[2]; the memos come back as Mobile, Paper, Courier, so the lines are sorted
				// by the number in the brackets, with 10 after 2.
				Fill(lines.AddFieldSet("Line[10]", "Line"), "Account", "6-2000", "Amount", "5.00", "Tax Code", "GST", "Memo", "Courier");
				Fill(lines.FieldSets["Line[1]"], "Account", "6-1200", "Amount", "80.00", "Tax Code", "GST", "Memo", "Mobile");
				Fill(lines.AddFieldSet("Line[2]", "Line"), "Account", "6-1100", "Amount", "20.00", "Tax Code", "FRE", "Memo", "Paper");
			}, references);

			Assert.Equal(StatusCodes.OK, result.StatusCode);
			var txn = rig.Read<SpendMoneyTxnService, SpendMoneyTxn>(Reference(references, "TransactionUid"));
			Assert.Equal((PayFrom.Account, CHEQUE_ACCOUNT, TELCO, "CHQ-12", DocumentAction.Print, "April"), (txn.PayFrom, txn.Account.UID.ToString(), txn.Contact.UID.ToString(), txn.PaymentNumber, txn.DeliveryStatus, txn.StatementParticulars));
			Assert.Equal(new[] { "Mobile", "Paper", "Courier" }, txn.Lines.Select(line => line.Memo));
			// The first line after sorting is Line[1], whose "6-1200" resolves to this account
			// UID.
			Assert.Equal(("6a2d9464-97c7-5d28-9de9-d5694df6f1f4", 80m), (Line(txn, 0, "Account.UID"), txn.Lines[0].Amount));
		}

		[Fact]
		public async Task AnUploadNamingAMissingSupplierOrAccountFailsWithTheServersMessage()
		{
			var rig = new ServiceRig();
			var bill_references = new DocumentReferences();
			// A UID that no record in the shipped data has, used once as a supplier and once as a
			// line account.
			const string MISSING = "0bad0bad-0000-4000-8000-000000000000";

			var bill = await rig.Upload("PurchaseBill", fields =>
			{
				Fill(fields, "Supplier", MISSING, "Invoice Number", "X-1", "Invoice Date", "2024-04-15", "Gross Total", "11.00");
				Fill(fields.FieldSets["Line Items"].AddFieldSet("Line Item 1", "Line Item"), "Account", "6-1100", "Tax Code", "GST", "Total", "11.00");
			}, bill_references, "BillType", "Service");
			var spend = await rig.Upload("SpendMoney", fields =>
			{
				Fill(fields, "Pay From", "Account", "Account", "1-1100", "Date", "2024-04-19");
				Fill(fields.FieldSets["Lines"].FieldSets["Line[1]"], "Account", MISSING, "Amount", "5.00", "Tax Code", "GST");
			}, new DocumentReferences());

			// The bill fails on its supplier, and the server's own message is passed through in
			// the result.
			Assert.Equal(StatusCodes.INTERNAL_ERROR, bill.StatusCode);
			Assert.Contains("There is no Contact/Supplier with UID " + MISSING, bill.Message);
			// The failed upload wrote no references.
			Assert.Empty(bill_references.Items);
			// The first page still holds a single bill, so the failure left no new bill behind.
			Assert.Single(rig.ReadAll<BillService, Bill>());
			// The spend upload fails on the missing line account, again with the server's message.
			Assert.Equal(StatusCodes.Failed, spend.StatusCode);
			Assert.Contains("There is no GeneralLedger/Account with UID " + MISSING, spend.Message);
		}
	}
}
