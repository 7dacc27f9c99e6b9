namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	using System.Collections.Generic;
	using PriraTor.Connectors.MyobAccountRight.Library;
	using PriraTor.Connectors.MyobAccountRight.OData;
	using PriraTor.Connectors.Sdk.Service;
	using MYOB.AccountRight.SDK.Contracts.Version2.Sale;

	/// <summary>
	/// Searches the SDK Invoice entity; the label passed to the base gives the type name "Sale
	/// Invoices".
	/// </summary>
	[ActionDescriptor("SaleInvoice", "Search for Sale Invoices", Description = "Search for sale invoices")]
	internal class SaleInvoiceSearchProvider : SearchProviderBase<Invoice>
	{
		public SaleInvoiceSearchProvider(Connector connector)
			: base(connector, "Sale Invoice")
		{
		}

		protected override IEnumerable<Invoice> SearchItems(ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages)
		{
			// The cache is neither used nor refreshed; fetch_all_pages is true only when Max
			// Results is zero or less.
			return connection.GetSaleInvoices(odata_builder.Text, false, false, fetch_all_pages);
		}
	}
}
