// Stand-in for the host SDK (PriraTor.Connectors.Sdk): small dialogs the host offers connectors.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PriraTor.Connectors.Sdk.Client
{
	public class FormTools
	{
		/// <summary>
		/// Lets the user pick one item from a list. Success with the picked item; Cancel with
		/// selected_value left at current_value. The callers pass extra_text empty; it is not used.
		/// </summary>
		public virtual ActionResult ShowChooseFromListForm(string title, string text, IEnumerable<string> items, string current_value, out string selected_value, string extra_text, IWin32Window owner)
		{
			selected_value = current_value;

			using (var form = new Form())
			using (var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false })
			using (var label = new Label { Dock = DockStyle.Top, Text = text ?? "", AutoSize = false, Height = 24 })
			using (var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 })
			using (var cancel_button = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel })
			using (var ok_button = new Button { Text = "OK", DialogResult = DialogResult.OK })
			{
				form.Text = title ?? "";
				form.ClientSize = new Size(320, 360);
				form.FormBorderStyle = FormBorderStyle.FixedDialog;
				form.MinimizeBox = false;
				form.MaximizeBox = false;
				form.ShowInTaskbar = false;
				form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
				form.AcceptButton = ok_button;
				form.CancelButton = cancel_button;

				list.Items.AddRange((items ?? Enumerable.Empty<string>()).Cast<object>().ToArray());
				var current_index = list.Items.IndexOf(current_value ?? "");
				if (current_index >= 0)
				{
					list.SelectedIndex = current_index;
				}

				list.DoubleClick += (sender, e) =>
				{
					if (list.SelectedItem != null)
					{
						form.DialogResult = DialogResult.OK;
					}
				};

				buttons.Controls.Add(cancel_button);
				buttons.Controls.Add(ok_button);

				// Docked controls are laid out from the last added, so the list fills what is left.
				form.Controls.Add(list);
				if (!string.IsNullOrEmpty(text))
				{
					form.Controls.Add(label);
				}
				form.Controls.Add(buttons);

				if (form.ShowDialog(owner) == DialogResult.OK && list.SelectedItem != null)
				{
					selected_value = (string)list.SelectedItem;
					return ActionResult.Success;
				}

				return ActionResult.Cancel;
			}
		}
	}
}
