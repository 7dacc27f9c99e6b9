namespace PriraTor.Connectors.MyobAccountRight.Forms
{
	/// <summary>
	/// Search dialog for purchase orders.
	/// </summary>
	internal class PurchaseOrderSearch_Form : BaseSearch_Form
	{
		public override string[] DisplayMembers => new[] { "Number", "Date", "Supplier.Name", "TotalAmount" };
		public override string[] SearchMembers => new[] { "Number", "Supplier.Name" };
	}
}
