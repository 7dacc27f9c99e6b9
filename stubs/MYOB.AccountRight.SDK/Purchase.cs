// Stand-in for the MYOB AccountRight API SDK: purchase contracts (bills, purchase orders, supplier payments).
using System;
using System.Collections.Generic;
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Contracts.Version2.Inventory;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;

namespace MYOB.AccountRight.SDK.Contracts.Version2.Purchase
{
	public class Bill : BaseEntity
	{
		public string Name { get; set; }
		public string Number { get; set; }
		public BillType BillType { get; set; }
		public DateTime Date { get; set; }
		public SupplierLink Supplier { get; set; }
		public string SupplierInvoiceNumber { get; set; }
		public PurchaseStatus Status { get; set; }
		public bool IsTaxInclusive { get; set; }
		public bool IsReportable { get; set; }
		public decimal Subtotal { get; set; }
		public decimal? Freight { get; set; }
		public TaxCodeLink FreightTaxCode { get; set; }
		public decimal TotalTax { get; set; }
		public decimal TotalAmount { get; set; }
		public decimal AppliedToDate { get; set; }
		public decimal BalanceDueAmount { get; set; }
		public CategoryLink Category { get; set; }
		public CurrencyLink ForeignCurrency { get; set; }
		public PurchaseOrderLink Order { get; set; }
		public InvoiceTerms Terms { get; set; }
		public string ShipToAddress { get; set; }
		public string ShippingMethod { get; set; }
		public DateTime? PromisedDate { get; set; }
		public DocumentAction BillDeliveryStatus { get; set; }
		public string Comment { get; set; }
		public string JournalMemo { get; set; }
	}

	public abstract class BillWithLines<TLine> : Bill where TLine : BillLine
	{
		public IEnumerable<TLine> Lines { get; set; }
	}

	public class ItemBill : BillWithLines<ItemBillLine>
	{
	}

	public class MiscellaneousBill : BillWithLines<MiscellaneousBillLine>
	{
	}

	public class ProfessionalBill : BillWithLines<ProfessionalBillLine>
	{
	}

	public class ServiceBill : BillWithLines<ServiceBillLine>
	{
	}

	public class BillLine
	{
		public InvoiceLineType Type { get; set; }
		public string Description { get; set; }
		public decimal Total { get; set; }
		public JobLink Job { get; set; }
		public TaxCodeLink TaxCode { get; set; }
	}

	public class ItemBillLine : BillLine
	{
		public ItemLink Item { get; set; }
		public decimal BillQuantity { get; set; }
		public decimal ReceivedQuantity { get; set; }
		public decimal UnitPrice { get; set; }
		public decimal DiscountPercent { get; set; }
	}

	public class MiscellaneousBillLine : BillLine
	{
		public AccountLink Account { get; set; }
	}

	public class ProfessionalBillLine : BillLine
	{
		public DateTime? Date { get; set; }
		public AccountLink Account { get; set; }
	}

	public class ServiceBillLine : BillLine
	{
		public AccountLink Account { get; set; }
	}

	/// <summary>
	/// A purchase order as GetRange lists it, without lines; the layout classes below carry them.
	/// </summary>
	public class PurchaseOrder : BaseEntity
	{
		public string Name { get; set; }
		public string Number { get; set; }
		public OrderLayoutType OrderType { get; set; }
		public DateTime Date { get; set; }
		public SupplierLink Supplier { get; set; }
		public string SupplierInvoiceNumber { get; set; }
		public bool IsTaxInclusive { get; set; }
		public bool IsReportable { get; set; }
		public decimal Subtotal { get; set; }
		public decimal? Freight { get; set; }
		public TaxCodeLink FreightTaxCode { get; set; }
		public decimal TotalTax { get; set; }
		public decimal TotalAmount { get; set; }
		public decimal AppliedToDate { get; set; }
		public decimal BalanceDueAmount { get; set; }
		public CategoryLink Category { get; set; }
		public Terms Terms { get; set; }
		public string ShipToAddress { get; set; }
		public string JournalMemo { get; set; }
	}

	public abstract class PurchaseOrderWithLines<TLine> : PurchaseOrder where TLine : OrderLine
	{
		public IEnumerable<TLine> Lines { get; set; }
	}

	public class ItemPurchaseOrder : PurchaseOrderWithLines<ItemPurchaseOrderLine>
	{
		public DocumentAction OrderDeliveryStatus { get; set; }
		public string Comment { get; set; }
		public DateTime? PromisedDate { get; set; }
		public string ShippingMethod { get; set; }
	}

	public class MiscellaneousPurchaseOrder : PurchaseOrderWithLines<MiscellaneousPurchaseOrderLine>
	{
	}

	public class ProfessionalPurchaseOrder : PurchaseOrderWithLines<ProfessionalPurchaseOrderLine>
	{
		public DocumentAction OrderDeliveryStatus { get; set; }
		public string Comment { get; set; }
		public DateTime? PromisedDate { get; set; }
	}

	public class ServicePurchaseOrder : PurchaseOrderWithLines<ServicePurchaseOrderLine>
	{
		public DocumentAction OrderDeliveryStatus { get; set; }
		public string Comment { get; set; }
		public DateTime? PromisedDate { get; set; }
		public string ShippingMethod { get; set; }
	}

	public class ItemPurchaseOrderLine : OrderLine
	{
		public ItemLink Item { get; set; }
		public decimal BillQuantity { get; set; }
		public decimal ReceivedQuantity { get; set; }
		public decimal UnitPrice { get; set; }
		public decimal DiscountPercent { get; set; }
	}

	public class MiscellaneousPurchaseOrderLine : OrderLine
	{
		public AccountLink Account { get; set; }
	}

	public class ProfessionalPurchaseOrderLine : OrderLine
	{
		public DateTime? Date { get; set; }
		public AccountLink Account { get; set; }
	}

	public class ServicePurchaseOrderLine : OrderLine
	{
		public AccountLink Account { get; set; }
	}

	public class PurchaseOrderLink : BaseLink
	{
	}

	/// <summary>
	/// A link to a bill or a purchase order, as a supplier payment line names it.
	/// </summary>
	public class PurchaseLink : BaseLink
	{
	}

	public class SupplierPayment : BaseEntity
	{
		public SupplierLink Supplier { get; set; }
		public PayFrom PayFrom { get; set; }
		public AccountLink Account { get; set; }
		public DateTime Date { get; set; }
		public decimal AmountPaid { get; set; }
		public string Memo { get; set; }
		public DocumentAction DeliveryStatus { get; set; }
		public SupplierPaymentLine[] Lines { get; set; }
	}

	public class SupplierPaymentLine
	{
		public SupplierPaymentLineType Type { get; set; }
		public PurchaseLink Purchase { get; set; }
		public decimal AmountApplied { get; set; }
	}

	public enum BillType
	{
		Service,
		Item,
		Professional,
		Miscellaneous
	}

	public enum PurchaseStatus
	{
		/// <summary>
		/// Only Open is defined in this stub. The SDK's PurchaseStatus also names other statuses,
		/// Closed among them.
		/// </summary>
		Open
	}

	/// <summary>
	/// Listed whole in a choose-from-list, so every way to pay is here.
	/// </summary>
	public enum PayFrom
	{
		Account,
		ElectronicPayments
	}

	public enum SupplierPaymentLineType
	{
		/// <summary>
		/// Only Bill is defined here. The SDK also has Order, for a payment line applied to a
		/// purchase order, which the PurchaseLink above can name.
		/// </summary>
		Bill
	}
}
