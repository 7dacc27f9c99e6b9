/*
 * Runs the ReceiveMoney and SpendMoney uploads through ClientUploadHost: header fields are filled
 * by display name, line sets are filled or added, the upload is run, and the saved transaction is
 * read back by the TransactionUid the upload leaves in its references. The GUIDs it compares with
 * are shared constants from the purchase bill and sales invoice tests. A third case names an
 * account the server lacks and expects the server's error and no references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MYOB.AccountRight.SDK.Contracts.Version2.Banking;
using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;
using MYOB.AccountRight.SDK.Services.Banking;
using PriraTor.Connectors.Sdk.Client;
using Xunit;

namespace PriraTor.Connectors.MyobAccountRight.Tests
{
	public class ClientBankingUploadTests
	{
		/// <summary>
		/// Plays the user on a choose-from-list: picks the named item and records what was offered.
		/// </summary>
		private sealed class PickingFormTools : FormTools
		{
			/// <summary>
			/// The list entry returned as the user's choice, whatever was offered.
			/// </summary>
			private readonly string _pick;

			public PickingFormTools(string pick)
			{
				_pick = pick;
			}

			public string[] Offered { get; private set; }

			/// <summary>
			/// Every other argument is ignored; the pick is returned with Success even if it was
			/// not among the items.
			/// </summary>
			public override ActionResult ShowChooseFromListForm(string title, string text, IEnumerable<string> items, string current_value, out string selected_value, string extra_text, IWin32Window owner)
			{
				Offered = items.ToArray();
				selected_value = _pick;
				return ActionResult.Success;
			}
		}

		[Fact]
		public void ReceiveMoneyWithDepositToChosenFromTheListIsRecorded()
		{
			var host = new ClientUploadHost("ReceiveMoney");
			// ReceiveMoney's built-in result is Success, while SpendMoney's below is Intercepted;
			// each Run returns the same value as its upload's built-in result.
			Assert.Same(ActionResult.Success, host.BuiltinResult);
			var tools = new PickingFormTools("Account");
			host.Context.FormTools = tools;
			string deposit_to = "";

			// Browsing this field shows the choose-from-list, and the picked "Account" is written
			// back into deposit_to.
			Assert.Same(ActionResult.Success, host.Browse(host.Fields, "Desposit To", ref deposit_to));
			Assert.Contains("UndepositedFunds", tools.Offered);
			ClientUploadHost.Fill(host.Fields, "Desposit To", deposit_to, "Account", "1-1100", "Contact", ClientSalesInvoiceUploadTests.BAYSIDE,
				"Receipt Number", "R-17", "Date", "2024-04-15", "Is Tax Inclusive", "Y", "Payment Method", "Cash", "Memo", "Counter sale");
			// Line[1] already exists in the field set; the "$220.00" amount and the job number
			// "110" are resolved by the upload.
			ClientUploadHost.Fill(host.Fields.FieldSets["Lines"].FieldSets["Line[1]"], "Account", "4-1000", "Amount", "$220.00", "Tax Code", "GST", "Job", "110");
			// Line[10] is added before Line[2]; the expected amounts 220, 30, 55 show lines are
			// sent by their numeric index, where text order would put Line[10] before Line[2].
			host.AddSet("Lines", "Line[10]", "Line", "Account", "4-2000", "Amount", "55.00", "Tax Code", "FRE", "Memo", "Fitting");
			host.AddSet("Lines", "Line[2]", "Line", "Account", "4-1000", "Amount", "30.00", "Tax Code", "GST");
			// An ignored set is left out, so its 999.00 never appears among the lines.
			host.AddSet("Lines", "Line[3]", "Line", "Account", "4-1000", "Amount", "999.00").IsIgnored = true;

			Assert.Same(ActionResult.Success, host.Run());

			var transaction = host.Read<ReceiveMoneyTxnService, ReceiveMoneyTxn>(host.ReferenceUid("TransactionUid"));
			Assert.Equal(DepositTo.Account, transaction.DepositTo);
			Assert.Equal(Guid.Parse(ClientPurchaseBillUploadTests.CHEQUE_ACCOUNT), transaction.Account.UID);
			Assert.Equal(Guid.Parse(ClientSalesInvoiceUploadTests.BAYSIDE), transaction.Contact.UID);
			Assert.Equal("R-17", transaction.ReceiptNumber);
			Assert.True(transaction.IsTaxInclusive);
			Assert.Equal(new[] { 220.00m, 30.00m, 55.00m }, transaction.Lines.Select(line => line.Amount));
			Assert.Equal(Guid.Parse(ClientPurchaseBillUploadTests.JOB_110), transaction.Lines[0].Job.UID);
			Assert.Equal(Guid.Parse(ClientPurchaseBillUploadTests.GST), transaction.Lines[0].TaxCode.UID);
			// Lines[2] is the Line[10] set, the only one given a memo.
			Assert.Equal("Fitting", transaction.Lines[2].Memo);
		}

		[Fact]
		public void SpendMoneyIsRecordedWithItsLines()
		{
			var host = new ClientUploadHost("SpendMoney");
			// SpendMoney's built-in result is Intercepted, and its run returns the same.
			Assert.Same(ActionResult.Intercepted, host.BuiltinResult);
			FillSpendMoney(host, "1-1100");

			Assert.Same(ActionResult.Intercepted, host.Run());

			var transaction = host.Read<SpendMoneyTxnService, SpendMoneyTxn>(host.ReferenceUid("TransactionUid"));
			Assert.Equal(PayFrom.Account, transaction.PayFrom);
			Assert.Equal(Guid.Parse(ClientPurchaseBillUploadTests.CHEQUE_ACCOUNT), transaction.Account.UID);
			Assert.Equal(Guid.Parse(ClientPurchaseBillUploadTests.HARBOUR), transaction.Contact.UID);
			// The "Print" text becomes DocumentAction.Print.
			Assert.Equal(DocumentAction.Print, transaction.DeliveryStatus);
			Assert.Equal("CHQ-301", transaction.PaymentNumber);
			Assert.Equal(new DateTime(2024, 4, 16), transaction.Date);
			var line = transaction.Lines.Single();
			// The line's "6-1200" display id resolves to this account UID.
			Assert.Equal(Guid.Parse("6a2d9464-97c7-5d28-9de9-d5694df6f1f4"), line.Account.UID);
			Assert.Equal(89.95m, line.Amount);
			Assert.Equal(Guid.Parse(ClientPurchaseBillUploadTests.GST), line.TaxCode.UID);
			Assert.Equal(Guid.Parse(ClientPurchaseBillUploadTests.JOB_110), line.Job.UID);
		}

		[Fact]
		public void AnUploadNamingAMissingAccountFailsWithTheServersMessage()
		{
			var host = new ClientUploadHost("SpendMoney");
			// A well-formed GUID that no account on the server has.
			string missing = "0d9e5a1c-0000-4000-8000-00000000beef";
			FillSpendMoney(host, missing);

			Assert.Same(ActionResult.Error, host.Run());

			// Nothing is recorded in the references when the server refuses the transaction.
			Assert.Empty(host.References.Items);
			// The user error carries both the HTTP status and the server's own text naming the
			// missing UID.
			Assert.Contains(host.Context.UserErrorMessages, message => message.Contains("400") && message.Contains("There is no GeneralLedger/Account with UID " + missing));
		}

		/// <summary>
		/// Shared fill for both SpendMoney cases; only the header "Account" varies, and the one
		/// line goes into the existing Line[1] set.
		/// </summary>
		private static void FillSpendMoney(ClientUploadHost host, string account)
		{
			ClientUploadHost.Fill(host.Fields, "Pay From", "Account", "Account", account, "Contact", ClientPurchaseBillUploadTests.HARBOUR, "Date", "2024-04-16",
				"Delivery Status", "Print", "Payment Number", "CHQ-301", "Memo", "Phone bill", "Is Tax Inclusive", "Y", "StatementParticulars", "TD");
			ClientUploadHost.Fill(host.Fields.FieldSets["Lines"].FieldSets["Line[1]"], "Account", "6-1200", "Amount", "89.95", "Tax Code", "GST", "Job", "110", "Memo", "April");
		}
	}
}
