/*
 * Shows purchase bills in five columns; only the three text columns can be searched.
 */
namespace PriraTor.Connectors.MyobAccountRight.Forms
{
	/// <summary>
	/// Search dialog for purchase bills.
	/// </summary>
	internal class PurchaseBillSearch_Form : BaseSearch_Form
	{
		public override string[] DisplayMembers => new[] { "Number", "Date", "Supplier.Name", "SupplierInvoiceNumber", "TotalAmount" };
		/// <summary>
		/// A search on Supplier.Name filters on Supplier/Name.
		/// </summary>
		public override string[] SearchMembers => new[] { "Number", "Supplier.Name", "SupplierInvoiceNumber" };
	}
}
