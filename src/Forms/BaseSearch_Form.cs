using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PriraTor.Connectors.MyobAccountRight.OData;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.MyobAccountRight.Forms
{
	/// <summary>
	/// The search dialog shared by every browse: a search box over one of the SearchMembers, a
	/// grid with a column per member, and OK and Cancel. Subclasses name the columns and may style
	/// rows or refuse items.
	/// </summary>
	internal class BaseSearch_Form : Form
	{
		/// <summary>
		/// Runs each time the dialog searches, with the query built from the typed text. A null
		/// result means no results.
		/// </summary>
		public delegate IEnumerable<object> SearchDelegate(ODataQueryBuilder query, bool force_refresh);

		private readonly ComboBox _fieldComboBox;
		private readonly TextBox _searchTextBox;
		private readonly Button _searchButton;
		private readonly Button _refreshButton;
		private readonly DataGridView _grid;
		private readonly Button _okButton;
		private readonly Button _cancelButton;

		private IContext _context;
		private SearchDelegate _search;
		private bool _serverAllowsToLower;

		// One bold font serves every header row, and the form disposes it.
		private Font _boldFont;

		public BaseSearch_Form()
		{
			_fieldComboBox = new ComboBox { Name = "fieldComboBox", DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
			_searchTextBox = new TextBox { Name = "searchTextBox", Width = 180 };
			_searchButton = new Button { Name = "searchButton", Text = "Search", AutoSize = true };
			_refreshButton = new Button { Name = "refreshButton", Text = "Refresh", AutoSize = true };
			_okButton = new Button { Name = "okButton", Text = "OK", AutoSize = true };
			_cancelButton = new Button { Name = "cancelButton", Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };

			_grid = new DataGridView
			{
				Name = "grid",
				Dock = DockStyle.Fill,
				ReadOnly = true,
				AllowUserToAddRows = false,
				AllowUserToDeleteRows = false,
				MultiSelect = false,
				RowHeadersVisible = false,
				SelectionMode = DataGridViewSelectionMode.FullRowSelect,
				AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
			};
			// Each row carries the grid's font, so ItemAddedToGrid can derive a bold one from its
			// InheritedStyle (Mono leaves a row's inherited font unset otherwise).
			_grid.RowTemplate.DefaultCellStyle.Font = _grid.Font;

			var search_panel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
			search_panel.Controls.AddRange(new Control[] { _fieldComboBox, _searchTextBox, _searchButton, _refreshButton });

			var button_panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
			button_panel.Controls.AddRange(new Control[] { _cancelButton, _okButton });

			Controls.Add(_grid);
			Controls.Add(search_panel);
			Controls.Add(button_panel);

			AcceptButton = _searchButton;
			CancelButton = _cancelButton;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			MinimumSize = new Size(480, 300);
			// Wide enough for five columns of names; designers that set ClientSize override it.
			ClientSize = new Size(640, 360);

			_searchButton.Click += (sender, e) => Search(false);
			_refreshButton.Click += (sender, e) => Search(true);
			_okButton.Click += (sender, e) => AcceptSelection();
			_grid.CellDoubleClick += (sender, e) => { if (e.RowIndex >= 0) AcceptSelection(); };
		}

		/// <summary>
		/// Column names shown in the grid. They must match property names on the listed objects;
		/// '.' separates nested members, as in "TaxCode.Code".
		/// </summary>
		public virtual string[] DisplayMembers => new string[0];

		/// <summary>
		/// The members offered to search on. A search writes substringof, so these are the text
		/// members; forms that show dates, amounts, flags, ids or links leave those out.
		/// </summary>
		public virtual string[] SearchMembers => DisplayMembers;

		/// <summary>
		/// Called for each row once its cells are filled, so a subclass can restyle it.
		/// </summary>
		protected virtual void ItemAddedToGrid(object item, DataGridViewRow row)
		{
		}

		/// <summary>
		/// The row's font in bold, for header rows; made once and disposed with the form.
		/// </summary>
		protected Font BoldFont(DataGridViewRow row)
		{
			return _boldFont = _boldFont ?? new Font(row.InheritedStyle.Font, FontStyle.Bold);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_boldFont?.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Checked before OK or a double-click accepts the row's item.
		/// </summary>
		protected virtual bool CanSelectItem(object item)
		{
			return true;
		}

		/// <summary>
		/// Shows initial_items first, then whatever each search returns. Refresh is offered only
		/// when use_cache is set, as only then can a search be answered from stale data. The
		/// window's bounds are restored from and stored into form_position when one is given.
		/// </summary>
		public DialogResult ShowDialog<T>(IContext context, ISetting form_position, IWin32Window owner, string title, SearchDelegate search, bool use_cache, bool server_allows_to_lower, IEnumerable<object> initial_items, out T selected_item) where T : class
		{
			_context = context;
			_search = search;
			_serverAllowsToLower = server_allows_to_lower;

			Text = title;
			_refreshButton.Visible = use_cache;

			_fieldComboBox.Items.Clear();
			_fieldComboBox.Items.AddRange(SearchMembers);
			_fieldComboBox.SelectedIndex = SearchMembers.Length > 0 ? 0 : -1;

			_grid.Columns.Clear();
			foreach (var member in DisplayMembers)
			{
				_grid.Columns.Add(member, member);
			}

			FillGrid(initial_items);
			RestorePosition(form_position);

			var result = ShowDialog(owner);

			if (form_position != null)
			{
				form_position.Value = string.Join(",", Bounds.Left, Bounds.Top, Bounds.Width, Bounds.Height);
			}

			selected_item = (result == DialogResult.OK) ? _grid.CurrentRow?.Tag as T : null;
			return result;
		}

		/// <summary>
		/// An empty search text searches without a filter.
		/// </summary>
		private void Search(bool force_refresh)
		{
			var query = new ODataQueryBuilder();
			var text = _searchTextBox.Text.Trim();

			if (text.Length > 0 && _fieldComboBox.SelectedItem is string member)
			{
				var property_name = member.Replace('.', '/');

				if (_serverAllowsToLower)
				{
					query.Filter.WriteSubstringOf(ODataFilterBuilder.WritePropertyToLower(property_name), text.ToLower());
				}
				else
				{
					query.Filter.WriteSubstringOf(property_name, text);
				}
			}

			try
			{
				Cursor = Cursors.WaitCursor;
				_context?.LogDebugMessage(LogLevel.Trace, "Searching: " + query.Text);
				FillGrid(_search(query, force_refresh));
			}
			catch (Exception ex)
			{
				_context?.LogException(LogLevel.Error, ex);
				MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				Cursor = Cursors.Default;
			}
		}

		private void FillGrid(IEnumerable<object> items)
		{
			_grid.Rows.Clear();

			foreach (var item in items ?? Enumerable.Empty<object>())
			{
				var values = DisplayMembers.Select(member => CommonFunctions.GetPropertyValue(item, member, '.')).ToArray();
				var row = _grid.Rows[_grid.Rows.Add(values)];
				row.Tag = item;
				ItemAddedToGrid(item, row);
			}
		}

		private void AcceptSelection()
		{
			var item = _grid.CurrentRow?.Tag;

			if (item != null && CanSelectItem(item))
			{
				DialogResult = DialogResult.OK;
			}
		}

		/// <summary>
		/// The position is stored as "left,top,width,height"; anything else is ignored.
		/// </summary>
		private void RestorePosition(ISetting form_position)
		{
			var parts = (form_position?.Value ?? "").Split(',');

			if (parts.Length == 4 && parts.All(part => int.TryParse(part, out _)))
			{
				var bounds = parts.Select(int.Parse).ToArray();
				StartPosition = FormStartPosition.Manual;
				Bounds = new Rectangle(bounds[0], bounds[1], bounds[2], bounds[3]);
			}
		}
	}
}
