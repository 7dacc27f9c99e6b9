using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using PriraTor.Connectors.MyobAccountRight.Forms;
using PriraTor.Connectors.MyobAccountRight.OData;
using Xunit;

namespace PriraTor.Connectors.MyobAccountRight.Tests
{
	public class SearchFormTests
	{
		[Fact]
		public void SearchFiltersOnTheChosenFieldAndOkReturnsTheChosenRow()
		{
			var accounts = new List<Account>
			{
				new Account { DisplayID = "1-0000", Name = "Assets", IsHeader = true, Level = 1 },
				new Account { DisplayID = "1-1100", Name = "Cheque Account", Level = 2 },
			};
			var queries = new List<string>();
			var context = TestHost.NewContext(out _);

			DialogDriver.OnNextDialog<AccountSearch_Form>(form =>
			{
				DialogDriver.Find<ComboBox>(form, "fieldComboBox").SelectedItem = "Name";
				DialogDriver.Find<TextBox>(form, "searchTextBox").Text = "Cheque";
				DialogDriver.Find<Button>(form, "searchButton").PerformClick();
				var grid = DialogDriver.Find<DataGridView>(form, "grid");
				grid.CurrentCell = grid.Rows[0].Cells[0];
				DialogDriver.Find<Button>(form, "okButton").PerformClick();
			});

			using (var form = new AccountSearch_Form())
			{
				var result = form.ShowDialog(context, null, null, "Search for Account", (query, refresh) =>
				{
					queries.Add(query.Text);
					return accounts.Where(a => a.Name.Contains("Cheque"));
				}, false, false, accounts, out Account selected);

				Assert.Equal(DialogResult.OK, result);
				Assert.Equal("1-1100", selected.DisplayID);
				Assert.Equal(new[] { "$filter=substringof('Cheque', Name)" }, queries);
			}
		}
	}
}
