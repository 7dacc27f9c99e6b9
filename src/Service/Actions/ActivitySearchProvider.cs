namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	using System.Collections.Generic;
	using PriraTor.Connectors.MyobAccountRight.Library;
	using PriraTor.Connectors.MyobAccountRight.OData;
	using PriraTor.Connectors.Sdk.Service;
	using MYOB.AccountRight.SDK.Contracts.Version2.TimeBilling;

	/// <summary>
	/// The base receives the singular label "Activity", so the search type is reported as
	/// "Activitys" rather than "Activities".
	/// </summary>
	[ActionDescriptor("Activity", "Search for Activities", Description = "Search for activities")]
	internal class ActivitySearchProvider : SearchProviderBase<Activity>
	{
		public ActivitySearchProvider(Connector connector)
			: base(connector, "Activity")
		{
		}

		protected override IEnumerable<Activity> SearchItems(ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages)
		{
			// The cache is neither used nor refreshed; fetch_all_pages is true only when Max
			// Results is zero or less.
			return connection.GetActivities(odata_builder.Text, false, false, fetch_all_pages);
		}
	}
}
