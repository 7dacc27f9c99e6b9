namespace PriraTor.Connectors.MyobAccountRight.Forms
{
	/// <summary>
	/// Search dialog for currencies.
	/// </summary>
	internal class CurrencySearch_Form : BaseSearch_Form
	{
		public override string[] DisplayMembers => new[] { "Code" };
	}
}
