using System;
using System.Linq;
using System.Windows.Forms;

namespace PriraTor.Connectors.MyobAccountRight.Tests
{
	/// <summary>
	/// Plays the user on the next dialog of a type that opens: once it shows, the answer runs on
	/// it, and should close it (OK or Cancel).
	/// </summary>
	internal static class DialogDriver
	{
		public static void OnNextDialog<TForm>(Action<TForm> answer) where TForm : Form
		{
			EventHandler idle = null;
			idle = (sender, e) =>
			{
				var form = Application.OpenForms.OfType<TForm>().FirstOrDefault(f => f.Visible);
				if (form != null)
				{
					Application.Idle -= idle;
					answer(form);
				}
			};
			Application.Idle += idle;
		}

		public static TControl Find<TControl>(Control form, string name) where TControl : Control
		{
			return (TControl)form.Controls.Find(name, true).Single();
		}
	}
}
