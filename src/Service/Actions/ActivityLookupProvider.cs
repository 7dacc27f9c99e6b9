/*
 * Provides the Activity lookup action, where the shared base builds the OData query and formats
 * the results, and this subclass only picks the API client call that fetches activities.
 */
using System.Collections.Generic;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.OData;
using PriraTor.Connectors.Sdk.Service;
using MYOB.AccountRight.SDK.Contracts.Version2.TimeBilling;


namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	[ActionDescriptor ( "Activity", "Lookup Activities", Description = "Lookup activities." )]
	internal class ActivityLookupProvider : LookupProviderBase<Activity>
	{
		#region Constructor

		public ActivityLookupProvider ( Connector connector ) : base ( connector )
		{

		}

		#endregion


		#region Abstract overrides

		/// <summary>
		/// Passes the built query text and the base's paging choice to GetActivities; the two false
		/// arguments are fixed for every call.
		/// </summary>
		protected override IEnumerable<Activity> LookupItems ( ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages )
		{
			return connection.GetActivities ( odata_builder.Text, false, false, fetch_all_pages );
		}

		#endregion
	}
}
