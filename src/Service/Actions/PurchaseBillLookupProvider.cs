/*
 * Provides the PurchaseBill lookup action over Bill entities, where the shared base builds the
 * OData query and formats the results, and this subclass only picks the API client call.
 */
using System.Collections.Generic;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.OData;
using PriraTor.Connectors.Sdk.Service;
using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;


namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	[ActionDescriptor ( "PurchaseBill", "Lookup Purchase Bills", Description = "Lookup purchase bills." )]
	internal class PurchaseBillLookupProvider : LookupProviderBase<Bill>
	{
		#region Constructor

		public PurchaseBillLookupProvider ( Connector connector ) : base ( connector )
		{

		}

		#endregion


		#region Abstract overrides

		/// <summary>
		/// Passes the built query text and the base's paging choice to GetPurchaseBills; the two
		/// false arguments are fixed for every call.
		/// </summary>
		protected override IEnumerable<Bill> LookupItems ( ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages )
		{
			return connection.GetPurchaseBills ( odata_builder.Text, false, false, fetch_all_pages );
		}

		#endregion
	}
}
