/*
 * Provides the InventoryItem lookup action over Item entities, where the shared base builds the
 * OData query and formats the results, and this subclass only picks the API client call.
 */
using System.Collections.Generic;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.OData;
using PriraTor.Connectors.Sdk.Service;
using MYOB.AccountRight.SDK.Contracts.Version2.Inventory;

namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	[ActionDescriptor ( "InventoryItem", "Lookup Inventory Items", Description = "Lookup inventory items." )]
	internal class InventoryItemLookupProvider : LookupProviderBase<Item>
	{
		#region Constructor

		public InventoryItemLookupProvider ( Connector connector ) : base ( connector )
		{

		}

		#endregion


		#region Abstract overrides

		/// <summary>
		/// Passes the built query text and the base's paging choice to GetItems; the two false
		/// arguments are fixed for every call.
		/// </summary>
		protected override IEnumerable<Item> LookupItems ( ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages )
		{
			return connection.GetItems ( odata_builder.Text, false, false, fetch_all_pages );
		}

		#endregion
	}
}
