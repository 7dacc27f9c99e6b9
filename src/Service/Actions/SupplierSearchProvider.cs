namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	using System.Collections.Generic;
	using PriraTor.Connectors.MyobAccountRight.Library;
	using PriraTor.Connectors.MyobAccountRight.OData;
	using PriraTor.Connectors.Sdk.Service;
	using MYOB.AccountRight.SDK.Contracts.Version2.Contact;

	/// <summary>
	/// Supplier search; the base receives the singular label "Supplier" and reports the type as
	/// "Suppliers".
	/// </summary>
	[ActionDescriptor("Supplier", "Search for Suppliers", Description = "Search for suppliers")]
	internal class SupplierSearchProvider : SearchProviderBase<Supplier>
	{
		public SupplierSearchProvider(Connector connector)
			: base(connector, "Supplier")
		{
		}

		protected override IEnumerable<Supplier> SearchItems(ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages)
		{
			// The cache is neither used nor refreshed; fetch_all_pages is true only when Max
			// Results is zero or less.
			return connection.GetSuppliers(odata_builder.Text, false, false, fetch_all_pages);
		}
	}
}
