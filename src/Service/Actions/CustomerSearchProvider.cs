namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	using System.Collections.Generic;
	using PriraTor.Connectors.MyobAccountRight.Library;
	using PriraTor.Connectors.MyobAccountRight.OData;
	using PriraTor.Connectors.Sdk.Service;
	using MYOB.AccountRight.SDK.Contracts.Version2.Contact;

	/// <summary>
	/// Customer search; the base receives the singular label "Customer" and reports the type as
	/// "Customers".
	/// </summary>
	[ActionDescriptor("Customer", "Search for Customers", Description = "Search for customers")]
	internal class CustomerSearchProvider : SearchProviderBase<Customer>
	{
		public CustomerSearchProvider(Connector connector)
			: base(connector, "Customer")
		{
		}

		protected override IEnumerable<Customer> SearchItems(ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages)
		{
			// The cache is neither used nor refreshed; fetch_all_pages is true only when Max
			// Results is zero or less.
			return connection.GetCustomers(odata_builder.Text, false, false, fetch_all_pages);
		}
	}
}
