// Stand-in for the MYOB AccountRight API SDK: banking contracts (spend money and receive money transactions).
using System;
using System.Collections.Generic;
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;

namespace MYOB.AccountRight.SDK.Contracts.Version2.Banking
{
	/// <summary>
	/// BaseEntity in these stubs carries only UID, while the SDK's own BaseEntity also has URI and
	/// RowVersion, so these transactions lack them too.
	/// </summary>
	public class SpendMoneyTxn : BaseEntity
	{
		public string PaymentNumber { get; set; }
		public DateTime Date { get; set; }
		public PayFrom PayFrom { get; set; }
		public AccountLink Account { get; set; }
		public CardLink Contact { get; set; }
		public string PayeeAddress { get; set; }
		public CategoryLink Category { get; set; }
		public bool IsTaxInclusive { get; set; }
		public bool ChequePrinted { get; set; }
		public DocumentAction DeliveryStatus { get; set; }
		public string Memo { get; set; }
		public string StatementReference { get; set; }
		public string StatementCode { get; set; }
		public string StatementParticulars { get; set; }
		public List<SpendMoneyTxnLine> Lines { get; set; }
	}

	public class SpendMoneyTxnLine
	{
		public AccountLink Account { get; set; }
		public decimal Amount { get; set; }
		public JobLink Job { get; set; }
		public TaxCodeLink TaxCode { get; set; }
		public string Memo { get; set; }
	}

	public class ReceiveMoneyTxn : BaseEntity
	{
		public string ReceiptNumber { get; set; }
		public DateTime Date { get; set; }
		public DepositTo DepositTo { get; set; }
		public AccountLink Account { get; set; }
		public CardLink Contact { get; set; }
		public CategoryLink Category { get; set; }
		public bool IsTaxInclusive { get; set; }
		public string PaymentMethod { get; set; }
		public string Memo { get; set; }
		public List<ReceiveMoneyTxnLine> Lines { get; set; }
	}

	public class ReceiveMoneyTxnLine
	{
		public AccountLink Account { get; set; }
		public decimal Amount { get; set; }
		public JobLink Job { get; set; }
		public TaxCodeLink TaxCode { get; set; }
		public string Memo { get; set; }
	}
}
