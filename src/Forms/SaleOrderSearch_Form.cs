namespace PriraTor.Connectors.MyobAccountRight.Forms
{
	/// <summary>
	/// Search dialog for sale orders.
	/// </summary>
	internal class SaleOrderSearch_Form : BaseSearch_Form
	{
		public override string[] DisplayMembers => new[] { "Number", "Name" };
	}
}
