/*
 * Turns the shared search dialog into a general-ledger account picker. It names the grid columns,
 * indents each account's display ID by its level, shows header accounts in bold, and stops header
 * accounts from being chosen.
 */
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.OData;
using PriraTor.Connectors.MyobAccountRight.Library.Extensions;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Common;

namespace PriraTor.Connectors.MyobAccountRight.Forms
{
	internal partial class AccountSearch_Form : BaseSearch_Form
	{
		const string NAME_FIELD = "Name";
		const string DISPLAY_ID_FIELD = "DisplayID";
		const string TAX_CODE_FIELD = "TaxCode.Code";
		const string DESCRIPTION_FIELD = "Description";

		public AccountSearch_Form() : base() {
			InitializeComponent();
		}

		public override string[] DisplayMembers
		{
			get { return new string[] { DISPLAY_ID_FIELD, NAME_FIELD, TAX_CODE_FIELD, DESCRIPTION_FIELD }; }
		}

        protected override void ItemAddedToGrid(object item, DataGridViewRow row)
		{
			var account = item as Account;

			if (account.Level > 1)
			{
				// Each level below the top adds four spaces, so a level-3 account gets (3-1)*4 = 8
				// leading spaces before its DisplayID, while level-1 accounts are left unchanged.
				var indent = new string(' ', (account.Level-1)*4);
				row.Cells[DISPLAY_ID_FIELD].Value = indent + account.DisplayID;
			}

			if (account.IsHeader)
			{
				// Every cell in the row is bolded, not just the ID column, so the whole header
				// line stands out.
				foreach (var cell in row.Cells)
				{
					((DataGridViewCell)cell).Style.Font = BoldFont(row);
				}
			}
		}

		protected override bool CanSelectItem(object item)
		{
			// Null items and header accounts cannot be picked.
			return item != null && !(item as Account).IsHeader;
		}
	}
}
