namespace PriraTor.Connectors.MyobAccountRight.Forms
{
	/// <summary>
	/// Search dialog for inventory items.
	/// </summary>
	internal class ItemSearch_Form : BaseSearch_Form
	{
		public override string[] DisplayMembers => new[] { "Number", "Name" };
	}
}
