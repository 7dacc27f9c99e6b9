namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	using System.Collections.Generic;
	using PriraTor.Connectors.MyobAccountRight.Library;
	using PriraTor.Connectors.MyobAccountRight.OData;
	using PriraTor.Connectors.Sdk.Service;
	using MYOB.AccountRight.SDK.Contracts.Version2.Contact;

	/// <summary>
	/// Employee search; the base receives the singular label "Employee" and reports the type as
	/// "Employees".
	/// </summary>
	[ActionDescriptor("Employee", "Search for Employees", Description = "Search for employees")]
	internal class EmployeeSearchProvider : SearchProviderBase<Employee>
	{
		public EmployeeSearchProvider(Connector connector)
			: base(connector, "Employee")
		{
		}

		protected override IEnumerable<Employee> SearchItems(ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages)
		{
			// The cache is neither used nor refreshed; fetch_all_pages is true only when Max
			// Results is zero or less.
			return connection.GetEmployees(odata_builder.Text, false, false, fetch_all_pages);
		}
	}
}
