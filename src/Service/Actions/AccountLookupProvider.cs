/*
 * Provides the Account lookup action, where the shared base builds the OData query and formats the
 * results, and this subclass only picks the API client call that fetches accounts.
 */
using System.Collections.Generic;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.OData;
using PriraTor.Connectors.Sdk.Service;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;

namespace PriraTor.Connectors.MyobAccountRight.Service.Actions
{
	[ActionDescriptor ( "Account", "Lookup Accounts", Description = "Lookup accounts." )]
	internal class AccountLookupProvider : LookupProviderBase<Account>
	{
		#region Constructor

		public AccountLookupProvider ( Connector connector ) : base ( connector )
		{

		}

		#endregion


		#region Abstract overrides

		/// <summary>
		/// Passes the built query text and the base's paging choice to GetAccounts; the two false
		/// arguments are fixed for every call.
		/// </summary>
		protected override IEnumerable<Account> LookupItems ( ApiClient connection, ODataQueryBuilder odata_builder, bool fetch_all_pages )
		{
			return connection.GetAccounts ( odata_builder.Text, false, false, fetch_all_pages );
		}

		#endregion
	}
}
