namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	using System.Collections.Generic;
	using PriraTor.Connectors.MyobAccountRight.Library;
	using PriraTor.Connectors.MyobAccountRight.OData;
	using PriraTor.Connectors.Sdk.Service;
	using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;

	/// <summary>
	/// Searches the SDK Bill entity; the label passed to the base gives the type name "Purchase
	/// Bills".
	/// </summary>
	[ActionDescriptor("PurchaseBill", "Search for Purchase Bills", Description = "Search for purchase bills")]
	internal class PurchaseBillSearchProvider : SearchProviderBase<Bill>
	{
		public PurchaseBillSearchProvider(Connector connector)
			: base(connector, "Purchase Bill")
		{
		}

		protected override IEnumerable<Bill> SearchItems(ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages)
		{
			// The cache is neither used nor refreshed; fetch_all_pages is true only when Max
			// Results is zero or less.
			return connection.GetPurchaseBills(odata_builder.Text, false, false, fetch_all_pages);
		}
	}
}
