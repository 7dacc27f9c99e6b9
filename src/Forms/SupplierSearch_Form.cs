namespace PriraTor.Connectors.MyobAccountRight.Forms
{
	/// <summary>
	/// Search dialog for suppliers.
	/// </summary>
	internal class SupplierSearch_Form : BaseSearch_Form
	{
		public override string[] DisplayMembers => new[] { "DisplayID", "Name" };
	}
}
