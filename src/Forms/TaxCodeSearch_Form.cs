namespace PriraTor.Connectors.MyobAccountRight.Forms
{
	/// <summary>
	/// Search dialog for tax codes.
	/// </summary>
	internal class TaxCodeSearch_Form : BaseSearch_Form
	{
		public override string[] DisplayMembers => new[] { "Code", "Name" };
	}
}
