/*
 * Shows sale invoices in five columns; Date and TotalAmount are shown but are not searchable.
 */
namespace PriraTor.Connectors.MyobAccountRight.Forms
{
	/// <summary>
	/// Search dialog for sale invoices.
	/// </summary>
	internal class SaleInvoiceSearch_Form : BaseSearch_Form
	{
		/// <summary>
		/// Customer.Name reads Name from each invoice's Customer.
		/// </summary>
		public override string[] DisplayMembers => new[] { "Number", "Date", "Customer.Name", "CustomerPurchaseOrderNumber", "TotalAmount" };
		public override string[] SearchMembers => new[] { "Number", "Customer.Name", "CustomerPurchaseOrderNumber" };
	}
}
