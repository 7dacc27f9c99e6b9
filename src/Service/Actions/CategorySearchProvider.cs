namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	using System.Collections.Generic;
	using PriraTor.Connectors.MyobAccountRight.Library;
	using PriraTor.Connectors.MyobAccountRight.OData;
	using PriraTor.Connectors.Sdk.Service;
	using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;

	/// <summary>
	/// The base receives the singular label "Category", so the search type is reported as
	/// "Categorys" rather than "Categories".
	/// </summary>
	[ActionDescriptor("Category", "Search for Categories", Description = "Search for categories")]
	internal class CategorySearchProvider : SearchProviderBase<Category>
	{
		public CategorySearchProvider(Connector connector)
			: base(connector, "Category")
		{
		}

		protected override IEnumerable<Category> SearchItems(ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages)
		{
			// The cache is neither used nor refreshed; fetch_all_pages is true only when Max
			// Results is zero or less.
			return connection.GetCategories(odata_builder.Text, false, false, fetch_all_pages);
		}
	}
}
