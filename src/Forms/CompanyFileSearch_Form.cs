/*
 * Lets the user pick a company file from an API session. ShowDialog stores the session and context
 * in fields, runs one search with an empty filter to fill the first list, then passes
 * SearchCompanyFiles to the base dialog as the callback for later searches. Each search gets the
 * company file list from the session and filters it in memory with the sanitised OData text. On
 * failure the error is logged, shown in a message box, and the search returns null.
 */
using MYOB.AccountRight.SDK;
using MYOB.AccountRight.SDK.Contracts;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.OData;
using PriraTor.Connectors.MyobAccountRight.Library.Extensions;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Common;
using LinqToQuerystring;

namespace PriraTor.Connectors.MyobAccountRight.Forms
{
	internal partial class CompanyFileSearch_Form : BaseSearch_Form
	{
		/// <summary>
		/// Assigned in ShowDialog; SearchCompanyFiles reads both fields, so it can only run after
		/// ShowDialog has set them.
		/// </summary>
		private IContext _context;
		private ClientApiSession _session;

		public CompanyFileSearch_Form() : base() 
		{
			InitializeComponent();
		}

		/// <summary>
		/// Loads the initial list with an empty filter, then opens the shared dialog with
		/// SearchCompanyFiles as the callback for later searches.
		/// </summary>
		public DialogResult ShowDialog(IContext context, IWin32Window owner, ClientApiSession session, out CompanyFile selection)
		{
			_session = session;
			_context = context;

			// An empty query builder gives an empty filter, so the first list holds every company
			// file that the session returns.
			var items = SearchCompanyFiles(new ODataQueryBuilder(), false);

			return ShowDialog<CompanyFile>(context, null, owner, "Select Company File", SearchCompanyFiles, false, false, items, out selection);
		}

		public override string[] DisplayMembers
		{
			get { return new string[] { "Name", "ProductVersion", "Id", "LibraryPath", "Uri" }; }
		}

		public override string[] SearchMembers
		{
			get { return new string[] { "Name", "ProductVersion", "LibraryPath" }; }
		}

		protected override void ItemAddedToGrid(object item, DataGridViewRow row)
		{
			base.ItemAddedToGrid(item, row);
		}

		private IEnumerable<object> SearchCompanyFiles(ODataQueryBuilder odata_query, bool force_refresh)
		{
			try
			{
				// The query text is sanitised before use, and the same filter string is the one
				// logged below.
				var filter = ApiClient.SanitiseODataQuery(odata_query.Text.NonNull());

				var company_files = _session.GetCompanyFiles();

				_context.LogDebugMessage(LogLevel.Trace, "Applying OData filter '" + filter + "' to company files");

				// Filtering runs on the client: the list becomes an IQueryable and
				// LinqToQuerystring applies the filter string to it.
				return company_files.AsQueryable().LinqToQuerystring(filter);
			}
			catch (ApiCommunicationException ex)
			{
				// API failures are logged through the exception's own Log method and shown with
				// its user-facing message.
				ex.Log(_context);
				MessageBox.Show(ex.FormatUserErrorMessage(), "API Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return null;
			}
			catch (Exception ex)
			{
				// Any other exception is logged at Error level and its raw message is shown.
				_context.LogException(LogLevel.Error, ex);
				MessageBox.Show(ex.Message, "Search Company Files", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return null;
			}
		}
    }
}
