namespace PriraTor.Connectors.MyobAccountRight.Forms
{
	/// <summary>
	/// Search dialog for customers and employees, which are both contact cards.
	/// </summary>
	internal class ContactSearch_Form : BaseSearch_Form
	{
		public override string[] DisplayMembers => new[] { "DisplayID", "Name" };
	}
}
