/*
 * Opens the search dialogs directly with ShowDialog, passing a search callback that records each
 * query it gets, and answers them through DialogDriver. The tests check the filter that a Name
 * search builds and that OK refuses header accounts and jobs but accepts postable rows. They also
 * check that the two flags show the Refresh button, which searches with force_refresh, and
 * lower-case the filter. Each handler closes its dialog with OK or Cancel so that ShowDialog
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using PriraTor.Connectors.MyobAccountRight.Forms;
using Xunit;

namespace PriraTor.Connectors.MyobAccountRight.Tests
{
	public class SearchFormTests
	{
		[Fact]
		public void SearchFiltersOnTheChosenFieldAndOkReturnsTheChosenRow()
		{
			// The same list is passed as the dialog's first rows and filtered by the search
			// callback.
			var accounts = new List<Account>
			{
				new Account { DisplayID = "1-0000", Name = "Assets", IsHeader = true, Level = 1 },
				new Account { DisplayID = "1-1100", Name = "Cheque Account", Level = 2 },
			};
			var queries = new List<string>();
			var refresh_visible = true;
			var context = TestHost.NewContext(out _);

			DialogDriver.OnNextDialog<AccountSearch_Form>(form =>
			{
				refresh_visible = DialogDriver.Find<Button>(form, "refreshButton").Visible;
				DialogDriver.Find<ComboBox>(form, "fieldComboBox").SelectedItem = "Name";
				DialogDriver.Find<TextBox>(form, "searchTextBox").Text = "Cheque";
				DialogDriver.Find<Button>(form, "searchButton").PerformClick();
				var grid = DialogDriver.Find<DataGridView>(form, "grid");
				grid.CurrentCell = grid.Rows[0].Cells[0];
				DialogDriver.Find<Button>(form, "okButton").PerformClick();
				// A refused pick closes the dialog anyway, so the test fails rather than waits.
				if (form.DialogResult == DialogResult.None)
				{
					form.DialogResult = DialogResult.Cancel;
				}
			});

			using (var form = new AccountSearch_Form())
			{
				// With both flags false the Refresh button stays hidden and the Name search is a
				// plain substringof with no tolower.
				var result = form.ShowDialog(context, null, null, "Search for Account", (query, refresh) =>
				{
					queries.Add(query.Text);
					return accounts.Where(a => a.Name.Contains("Cheque"));
				}, false, false, accounts, out Account selected);

				Assert.Equal(DialogResult.OK, result);
				Assert.Equal("1-1100", selected.DisplayID);
				// Only one search ran, so the callback saw exactly one query, with the typed text
				// quoted as given.
				Assert.Equal(new[] { "$filter=substringof('Cheque', Name)" }, queries);
				Assert.False(refresh_visible);
			}
		}

		/// <summary>
		/// OK on a header row leaves the dialog open; OK on a postable row returns it.
		/// </summary>
		[Fact]
		public void HeaderAccountsAndJobsCannotBeChosen()
		{
			var accounts = new object[]
			{
				new Account { DisplayID = "6-0000", Name = "Expenses", IsHeader = true, Level = 1 },
				new Account { DisplayID = "6-1200", Name = "Telephone", Level = 2 },
			};
			var jobs = new object[]
			{
				new Job { Number = "100", Name = "Fit-outs", IsHeader = true },
				new Job { Number = "110", Name = "Harbour St fit-out", IsHeader = false, ParentJob = new JobLink() },
			};

			// OK on the header row leaves DialogResult at None, recorded before the second click
			// picks the child row.
			Assert.Equal(new[] { DialogResult.None.ToString(), "6-1200" }, PickHeaderThenChild<AccountSearch_Form, Account>(accounts, a => a.DisplayID));
			Assert.Equal(new[] { DialogResult.None.ToString(), "110" }, PickHeaderThenChild<JobSearch_Form, Job>(jobs, j => j.Number));
		}

		/// <summary>
		/// Selects row 0, presses OK, records the resulting DialogResult, then selects row 1 and
		/// presses OK again. It returns that recorded result's name and the key of the selected
		/// item; after_header starts at Abort, which shows when the handler never ran.
		/// </summary>
		private static string[] PickHeaderThenChild<TForm, T>(object[] items, Func<T, string> key) where TForm : BaseSearch_Form, new() where T : class
		{
			var after_header = DialogResult.Abort;

			DialogDriver.OnNextDialog<TForm>(form =>
			{
				var grid = DialogDriver.Find<DataGridView>(form, "grid");
				var ok_button = DialogDriver.Find<Button>(form, "okButton");
				grid.CurrentCell = grid.Rows[0].Cells[0];
				ok_button.PerformClick();
				after_header = form.DialogResult;
				grid.CurrentCell = grid.Rows[1].Cells[0];
				ok_button.PerformClick();
			});

			using (var form = new TForm())
			{
				form.ShowDialog(TestHost.NewContext(out _), null, null, "Search", (query, refresh) => items, false, false, items, out T selected);
				return new[] { after_header.ToString(), key(selected) };
			}
		}

		/// <summary>
		/// With use_cache the Refresh button shows and searches with force_refresh; a server that
		/// allows tolower gets a case-blind filter; a null result empties the grid.
		/// </summary>
		[Fact]
		public void RefreshForcesTheSearchAndANullResultLeavesTheGridEmpty()
		{
			var accounts = new List<Account> { new Account { DisplayID = "1-1100", Name = "Cheque Account" } };
			var searches = new List<string>();
			var refresh_visible = false;
			// -1 stays in place if the handler never reads the grid.
			var rows_before = -1;
			var rows_after = -1;

			DialogDriver.OnNextDialog<AccountSearch_Form>(form =>
			{
				var grid = DialogDriver.Find<DataGridView>(form, "grid");
				var refresh_button = DialogDriver.Find<Button>(form, "refreshButton");
				refresh_visible = refresh_button.Visible;
				DialogDriver.Find<ComboBox>(form, "fieldComboBox").SelectedItem = "Name";
				DialogDriver.Find<TextBox>(form, "searchTextBox").Text = "CHEQUE";
				DialogDriver.Find<Button>(form, "searchButton").PerformClick();
				rows_before = grid.Rows.Count;
				refresh_button.PerformClick();
				rows_after = grid.Rows.Count;
				DialogDriver.Find<Button>(form, "cancelButton").PerformClick();
			});

			using (var form = new AccountSearch_Form())
			{
				// The callback returns null for a forced search, so Refresh clears the grid
				// instead of leaving the previous row.
				var result = form.ShowDialog(TestHost.NewContext(out _), null, null, "Search for Account", (query, force_refresh) =>
				{
					searches.Add(query.Text + " " + force_refresh);
					return force_refresh ? null : accounts;
				}, true, true, null, out Account selected);

				Assert.Equal(DialogResult.Cancel, result);
				Assert.Null(selected);
			}

			Assert.True(refresh_visible);
			// The typed CHEQUE is lowered and Name wrapped in tolower; the refresh repeats the
			// same query with force_refresh True.
			Assert.Equal(new[] { "$filter=substringof('cheque', tolower(Name)) False", "$filter=substringof('cheque', tolower(Name)) True" }, searches);
			Assert.Equal(1, rows_before);
			Assert.Equal(0, rows_after);
		}
	}
}
