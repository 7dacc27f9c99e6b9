namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	using System.Collections.Generic;
	using PriraTor.Connectors.MyobAccountRight.Library;
	using PriraTor.Connectors.MyobAccountRight.OData;
	using PriraTor.Connectors.Sdk.Service;
	using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;

	/// <summary>
	/// Tax code search; the base receives the singular label "Tax Code" and reports the type as
	/// "Tax Codes".
	/// </summary>
	[ActionDescriptor("TaxCode", "Search for Tax Codes", Description = "Search for tax codes")]
	internal class TaxCodeSearchProvider : SearchProviderBase<TaxCode>
	{
		public TaxCodeSearchProvider(Connector connector)
			: base(connector, "Tax Code")
		{
		}

		protected override IEnumerable<TaxCode> SearchItems(ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages)
		{
			// The cache is neither used nor refreshed; fetch_all_pages is true only when Max
			// Results is zero or less.
			return connection.GetTaxCodes(odata_builder.Text, false, false, fetch_all_pages);
		}
	}
}
