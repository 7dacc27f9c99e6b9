namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	using System.Collections.Generic;
	using PriraTor.Connectors.MyobAccountRight.Library;
	using PriraTor.Connectors.MyobAccountRight.OData;
	using PriraTor.Connectors.Sdk.Service;
	using MYOB.AccountRight.SDK.Contracts.Version2.Inventory;

	/// <summary>
	/// The action id has no space, but the label passed to the base does, so the type is shown as
	/// "Inventory Items".
	/// </summary>
	[ActionDescriptor("InventoryItem", "Search for Inventory Items", Description = "Search for inventory items")]
	internal class InventoryItemSearchProvider : SearchProviderBase<Item>
	{
		public InventoryItemSearchProvider(Connector connector)
			: base(connector, "Inventory Item")
		{
		}

		protected override IEnumerable<Item> SearchItems(ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages)
		{
			// The cache is neither used nor refreshed; fetch_all_pages is true only when Max
			// Results is zero or less.
			return connection.GetItems(odata_builder.Text, false, false, fetch_all_pages);
		}
	}
}
