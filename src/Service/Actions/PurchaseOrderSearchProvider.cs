namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	using System.Collections.Generic;
	using PriraTor.Connectors.MyobAccountRight.Library;
	using PriraTor.Connectors.MyobAccountRight.OData;
	using PriraTor.Connectors.Sdk.Service;
	using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;

	/// <summary>
	/// Searches the SDK PurchaseOrder entity; the label passed to the base gives the type name
	/// "Purchase Orders".
	/// </summary>
	[ActionDescriptor("PurchaseOrder", "Search for Purchase Orders", Description = "Search for purchase orders")]
	internal class PurchaseOrderSearchProvider : SearchProviderBase<PurchaseOrder>
	{
		public PurchaseOrderSearchProvider(Connector connector)
			: base(connector, "Purchase Order")
		{
		}

		protected override IEnumerable<PurchaseOrder> SearchItems(ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages)
		{
			// The cache is neither used nor refreshed; fetch_all_pages is true only when Max
			// Results is zero or less.
			return connection.GetPurchaseOrders(odata_builder.Text, false, false, fetch_all_pages);
		}
	}
}
