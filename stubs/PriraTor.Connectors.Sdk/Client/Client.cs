// Stand-in for the host SDK (PriraTor.Connectors.Sdk): what the desktop host hands a client connector.
using System;
using System.ComponentModel;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Client
{
	public interface IContext : IContextBase
	{
		/// <summary>
		/// The window dialogs belong to; null when there is none.
		/// </summary>
		IWin32Window OwnerWindow { get; }

		FormTools FormTools { get; }

		bool RunningAsService { get; }

		bool RoutingMode { get; }

		void LogUserErrorMessage(string message, params object[] args);

		/// <summary>
		/// Replaces placeholders such as &lt;&lt;F1&gt;&gt; with the current document's values.
		/// </summary>
		string ReplacePlaceholders(string text);
	}

	public interface ISetting
	{
		string Id { get; }

		string Value { get; set; }

		bool Checked { get; }

		bool Visible { get; set; }
	}

	public interface ISettings
	{
		ISetting this[string id] { get; }

		/// <summary>
		/// Raised when the user presses a browse setting's button.
		/// </summary>
		event EventHandler<SettingBrowsingEventArgs> SettingBrowsing;

		/// <summary>
		/// placeholder_text is the hint shown while the box is empty; default_value is its value.
		/// </summary>
		void AddTextSetting(string id, string name, string description = null, ConnectorTextBoxValidations validation = ConnectorTextBoxValidations.Text, string default_value = null, string placeholder_text = null);

		void AddPasswordSetting(string id, string name, string description);

		void AddBrowseSetting(string id, string name, string description, ConnectorBrowseButtons buttons, ConnectorEditModes edit_mode);

		/// <summary>
		/// One caller passes two further empty texts; they are accepted and not used.
		/// </summary>
		void AddListSetting(string id, string name, string description, ConnectorEditModes edit_mode, string default_value, string[] values, string extra_text_1 = "", string extra_text_2 = "");

		void AddCheckBoxSetting(string id, string name, string description, string checked_value = "true", string unchecked_value = "false", bool default_checked = true);
	}

	public class SettingBrowsingEventArgs : CancelEventArgs
	{
		public SettingBrowsingEventArgs(ISettings connection_settings, ISetting current_setting, IContext context)
		{
			ConnectionSettings = connection_settings;
			CurrentSetting = current_setting;
			Context = context;
		}

		public ISettings ConnectionSettings { get; }

		public ISetting CurrentSetting { get; }

		public IContext Context { get; }

		/// <summary>
		/// The value the browse picked; left null when nothing was picked.
		/// </summary>
		public string NewValue { get; set; }
	}

	public interface IConnector
	{
		string Id { get; }

		string DisplayName { get; }

		string Description { get; }

		string DocumentationPath { get; }

		void RegisterActions(IContext context, IConnectorActions actions);

		bool SettingDefinitions(IContext context, ISettings connection_settings);

		ActionResult Heartbeat(IContext context);

		ActionResult Load(IContext context);

		ActionResult Unload(IContext context);
	}

	/// <summary>
	/// The result of a client action: one instance per name, compared by reference.
	/// </summary>
	public sealed class ActionResult
	{
		public static readonly ActionResult OK = new ActionResult(nameof(OK));
		public static readonly ActionResult Ok = new ActionResult(nameof(Ok));
		public static readonly ActionResult Success = new ActionResult(nameof(Success));
		public static readonly ActionResult True = new ActionResult(nameof(True));
		public static readonly ActionResult Intercepted = new ActionResult(nameof(Intercepted));
		public static readonly ActionResult Default = new ActionResult(nameof(Default));
		public static readonly ActionResult Error = new ActionResult(nameof(Error));
		public static readonly ActionResult Fail = new ActionResult(nameof(Fail));
		public static readonly ActionResult Failed = new ActionResult(nameof(Failed));
		public static readonly ActionResult Failure = new ActionResult(nameof(Failure));
		public static readonly ActionResult False = new ActionResult(nameof(False));
		public static readonly ActionResult ConnectorFailed = new ActionResult(nameof(ConnectorFailed));
		public static readonly ActionResult Cancel = new ActionResult(nameof(Cancel));
		public static readonly ActionResult NoValue = new ActionResult(nameof(NoValue));
		public static readonly ActionResult Ignored = new ActionResult(nameof(Ignored));
		public static readonly ActionResult Unsupported = new ActionResult(nameof(Unsupported));

		private ActionResult(string name)
		{
			Name = name;
		}

		public string Name { get; }

		public override string ToString()
		{
			return Name;
		}
	}

	public enum ConnectorEditModes
	{
		None,
		Any,
		Editable,
		ReadOnly,
		SystemAndUser,
		StandardEditing,
		ReadOnlyLabel,
		Full,
	}

	public enum ConnectorTextBoxValidations
	{
		Text,
	}

	public enum ConnectorBrowseButtons
	{
		Normal,
	}
}
