// Stand-in for the MYOB AccountRight API SDK: sale contracts (invoices, orders, customer payments, shared line and document enums).
using System;
using System.Collections.Generic;
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Contracts.Version2.Inventory;
using MYOB.AccountRight.SDK.Contracts.Version2.TimeBilling;

namespace MYOB.AccountRight.SDK.Contracts.Version2.Sale
{
	public class Invoice : BaseEntity
	{
		public string Name { get; set; }
		public string Number { get; set; }
		public DateTime Date { get; set; }
		public CustomerLink Customer { get; set; }
		public string CustomerPurchaseOrderNumber { get; set; }
		public SaleStatus Status { get; set; }
		public bool IsTaxInclusive { get; set; }
		public decimal Subtotal { get; set; }
		public decimal Freight { get; set; }
		public TaxCodeLink FreightTaxCode { get; set; }
		public decimal TotalTax { get; set; }
		public decimal TotalAmount { get; set; }
		public CategoryLink Category { get; set; }
		public CardLink Salesperson { get; set; }
		public SaleOrderLink Order { get; set; }
		public InvoiceTerms Terms { get; set; }
		public string ShipToAddress { get; set; }
		public string ShippingMethod { get; set; }
		public DateTime? PromisedDate { get; set; }
		public DocumentAction InvoiceDeliveryStatus { get; set; }
		public string ReferralSource { get; set; }
		public string Comment { get; set; }
		public string JournalMemo { get; set; }
	}

	public abstract class InvoiceWithLines<TLine> : Invoice where TLine : InvoiceLine
	{
		public IEnumerable<TLine> Lines { get; set; }
	}

	public class ItemInvoice : InvoiceWithLines<ItemInvoiceLine>
	{
	}

	public class MiscellaneousInvoice : InvoiceWithLines<MiscellaneousInvoiceLine>
	{
	}

	public class ProfessionalInvoice : InvoiceWithLines<ProfessionalInvoiceLine>
	{
	}

	public class ServiceInvoice : InvoiceWithLines<ServiceInvoiceLine>
	{
	}

	public class TimeBillingInvoice : InvoiceWithLines<TimeBillingInvoiceLine>
	{
	}

	public class InvoiceLine
	{
		public InvoiceLineType Type { get; set; }
		public string Description { get; set; }
		public decimal Total { get; set; }
		public JobLink Job { get; set; }
		public TaxCodeLink TaxCode { get; set; }
	}

	public class ItemInvoiceLine : InvoiceLine
	{
		public ItemLink Item { get; set; }
		public decimal ShipQuantity { get; set; }
		public decimal UnitPrice { get; set; }
		public decimal DiscountPercent { get; set; }
	}

	public class MiscellaneousInvoiceLine : InvoiceLine
	{
		public DateTime? Date { get; set; }
		public AccountLink Account { get; set; }
	}

	public class ProfessionalInvoiceLine : InvoiceLine
	{
		public DateTime? Date { get; set; }
		public AccountLink Account { get; set; }
	}

	public class ServiceInvoiceLine : InvoiceLine
	{
		public DateTime? Date { get; set; }
		public AccountLink Account { get; set; }
	}

	public class TimeBillingInvoiceLine : InvoiceLine
	{
		public DateTime? Date { get; set; }
		public ActivityLink Activity { get; set; }
		public ItemLink Item { get; set; }
		public decimal? Hours { get; set; }
		public decimal? Rate { get; set; }
		public decimal? Units { get; set; }
	}

	public class InvoiceTerms : Terms
	{
		public double MonthlyChargeForLatePayment { get; set; }
	}

	public class Order : BaseEntity
	{
		public string Name { get; set; }
		public string Number { get; set; }
	}

	/// <summary>
	/// A line of an order. Its Type is an InvoiceLineType because the bill made from a purchase order takes
	/// each line's Type as it is (Library/Extensions/PurchaseBillExtensions.cs).
	/// </summary>
	public abstract class OrderLine
	{
		public InvoiceLineType Type { get; set; }
		public string Description { get; set; }
		public decimal Total { get; set; }
		public JobLink Job { get; set; }
		public TaxCodeLink TaxCode { get; set; }
	}

	public class SaleOrderLink : BaseLink
	{
	}

	public class CustomerPayment : BaseEntity
	{
		public CustomerLink Customer { get; set; }
		public DepositTo DepositTo { get; set; }
		public AccountLink Account { get; set; }
		public DateTime Date { get; set; }
		public decimal AmountReceived { get; set; }
		public string PaymentMethod { get; set; }
		public string Memo { get; set; }
		public CustomerPaymentLine[] Invoices { get; set; }
	}

	/// <summary>
	/// UID is that of the invoice (or order) the payment is applied to.
	/// </summary>
	public class CustomerPaymentLine
	{
		public CustomerPaymentLineType Type { get; set; }
		public Guid UID { get; set; }
		public decimal AmountApplied { get; set; }
	}

	public enum InvoiceLayoutType
	{
		Service,
		Item,
		Professional,
		TimeBilling,
		Miscellaneous
	}

	public enum OrderLayoutType
	{
		Service,
		Item,
		Professional,
		Miscellaneous
	}

	public enum SaleStatus
	{
		/// <summary>
		/// Only Open is defined here, while the SDK's SaleStatus also has Closed and Credit.
		/// </summary>
		Open
	}

	public enum InvoiceLineType
	{
		/// <summary>
		/// Only Transaction is defined here, while the SDK's InvoiceLineType also has Header and
		/// Subtotal lines.
		/// </summary>
		Transaction
	}

	/// <summary>
	/// Listed whole in choose-from-lists and read back by name, so every delivery choice is here.
	/// </summary>
	public enum DocumentAction
	{
		Nothing,
		Print,
		Email,
		PrintAndEmail
	}

	/// <summary>
	/// Listed whole in a choose-from-list.
	/// </summary>
	public enum DepositTo
	{
		Account,
		UndepositedFunds
	}

	public enum CustomerPaymentLineType
	{
		/// <summary>
		/// Only Invoice is defined here, while the SDK's CustomerPaymentLineType also has Order,
		/// for a payment applied to a sale order.
		/// </summary>
		Invoice
	}
}
