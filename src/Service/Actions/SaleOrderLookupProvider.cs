/*
 * Provides the SaleOrder lookup action over Order entities, where the shared base builds the OData
 * query and formats the results, and this subclass only picks the API client call.
 */
using System.Collections.Generic;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.OData;
using PriraTor.Connectors.Sdk.Service;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;


namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	[ActionDescriptor ( "SaleOrder", "Lookup Sale Orders", Description = "Lookup sale orders." )]
	internal class SaleOrderLookupProvider : LookupProviderBase<Order>
	{
		#region Constructor

		public SaleOrderLookupProvider ( Connector connector ) : base ( connector )
		{

		}

		#endregion


		#region Abstract overrides

		/// <summary>
		/// Passes the built query text and the base's paging choice to GetSaleOrders; the two false
		/// arguments are fixed for every call.
		/// </summary>
		protected override IEnumerable<Order> LookupItems ( ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages )
		{
			return connection.GetSaleOrders ( odata_builder.Text, false, false, fetch_all_pages );
		}

		#endregion
	}
}
