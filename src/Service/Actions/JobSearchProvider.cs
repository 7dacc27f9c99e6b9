namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	using System.Collections.Generic;
	using PriraTor.Connectors.MyobAccountRight.Library;
	using PriraTor.Connectors.MyobAccountRight.OData;
	using PriraTor.Connectors.Sdk.Service;
	using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;

	/// <summary>
	/// Job search; the base receives the singular label "Job" and reports the type as "Jobs".
	/// </summary>
	[ActionDescriptor("Job", "Search for Jobs", Description = "Search for jobs")]
	internal class JobSearchProvider : SearchProviderBase<Job>
	{
		public JobSearchProvider(Connector connector)
			: base(connector, "Job")
		{
		}

		protected override IEnumerable<Job> SearchItems(ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages)
		{
			// The cache is neither used nor refreshed; fetch_all_pages is true only when Max
			// Results is zero or less.
			return connection.GetJobs(odata_builder.Text, false, false, fetch_all_pages);
		}
	}
}
