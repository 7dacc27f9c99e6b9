/*
 * Provides the Supplier lookup action, where the shared base builds the OData query and formats
 * the results, and this subclass only picks the API client call that fetches suppliers.
 */
using System.Collections.Generic;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.OData;
using PriraTor.Connectors.Sdk.Service;
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;

namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	[ActionDescriptor ( "Supplier", "Lookup Suppliers", Description = "Lookup suppliers." )]
	internal class SupplierLookupProvider : LookupProviderBase<Supplier>
	{
		#region Constructor

		public SupplierLookupProvider ( Connector connector ) : base ( connector )
		{

		}

		#endregion


		#region Abstract overrides

		/// <summary>
		/// Passes the built query text and the base's paging choice to GetSuppliers; the two false
		/// arguments are fixed for every call.
		/// </summary>
		protected override IEnumerable<Supplier> LookupItems ( ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages )
		{
			return connection.GetSuppliers ( odata_builder.Text, false, false, fetch_all_pages );
		}

		#endregion
	}
}
