/*
 * Exposes a search action over accounts. The base class builds the OData query and shapes the
 * results, and this subclass only supplies the type name and passes the query text to the client's
 * account fetch.
 */
namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	using System.Collections.Generic;
	using PriraTor.Connectors.MyobAccountRight.Library;
	using PriraTor.Connectors.MyobAccountRight.OData;
	using PriraTor.Connectors.Sdk.Service;
	using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;

	[ActionDescriptor("Account", "Search for Accounts", Description = "Search for accounts")]
	internal class AccountSearchProvider : SearchProviderBase<Account>
	{
		public AccountSearchProvider(Connector connector)
			: base(connector, "Account")
		{
		}

		protected override IEnumerable<Account> SearchItems(ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages)
		{
			// The cache is neither used nor refreshed, so every search asks the server.
			return connection.GetAccounts(odata_builder.Text, false, false, fetch_all_pages);
		}
	}
}
