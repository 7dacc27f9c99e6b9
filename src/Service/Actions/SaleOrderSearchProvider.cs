namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	using System.Collections.Generic;
	using PriraTor.Connectors.MyobAccountRight.Library;
	using PriraTor.Connectors.MyobAccountRight.OData;
	using PriraTor.Connectors.Sdk.Service;
	using MYOB.AccountRight.SDK.Contracts.Version2.Sale;

	/// <summary>
	/// Searches the SDK Order entity; the label passed to the base gives the type name "Sale
	/// Orders".
	/// </summary>
	[ActionDescriptor("SaleOrder", "Search for Sale Orders", Description = "Search for sale orders")]
	internal class SaleOrderSearchProvider : SearchProviderBase<Order>
	{
		public SaleOrderSearchProvider(Connector connector)
			: base(connector, "Sale Order")
		{
		}

		protected override IEnumerable<Order> SearchItems(ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages)
		{
			// The cache is neither used nor refreshed; fetch_all_pages is true only when Max
			// Results is zero or less.
			return connection.GetSaleOrders(odata_builder.Text, false, false, fetch_all_pages);
		}
	}
}
