// Stand-in for the host SDK (PriraTor.Connectors.Sdk): a host's settings collection, for client and service connectors.
using System;
using System.Collections.Generic;
using System.Linq;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Service;

namespace PriraTor.Connectors.Sdk.Hosting
{
	/// <summary>
	/// One setting: its definition and its current value.
	/// </summary>
	public class HostSetting : Client.ISetting, Service.ISetting
	{
		public HostSetting(string id, string kind)
		{
			Id = id;
			Kind = kind;
		}

		public string Id { get; }

		/// <summary>
		/// Text, Password, Browse, List or CheckBox.
		/// </summary>
		public string Kind { get; internal set; }

		public string Name { get; internal set; }

		public string Description { get; internal set; }

		public string DefaultValue { get; internal set; }

		public string PlaceholderText { get; internal set; }

		/// <summary>
		/// The choices of a list setting.
		/// </summary>
		public string[] Values { get; internal set; }

		public string CheckedValue { get; internal set; } = "true";

		public string UncheckedValue { get; internal set; } = "false";

		public string Value { get; set; }

		/// <summary>
		/// True when Value is the checked value (ignoring case).
		/// </summary>
		public bool Checked
		{
			get => string.Equals(Value, CheckedValue, StringComparison.OrdinalIgnoreCase);
			set => Value = value ? CheckedValue : UncheckedValue;
		}

		public bool Visible { get; set; } = true;

		public override string ToString()
		{
			return Id + " = " + Value;
		}
	}

	/// <summary>
	/// Settings found by id (ignoring case). A connector's definitions fill it with their defaults;
	/// a host sets values with SetValue, before or after the definitions, and they are kept.
	/// </summary>
	public class HostSettings : Client.ISettings, Service.ISettings
	{
		private readonly List<HostSetting> _settings = new List<HostSetting>();

		public IReadOnlyList<HostSetting> Items => _settings;

		public event EventHandler<SettingBrowsingEventArgs> SettingBrowsing;

		public bool Contains(string id)
		{
			return Find(id) != null;
		}

		/// <summary>
		/// Throws a KeyNotFoundException for an id that is neither defined nor set.
		/// </summary>
		public HostSetting this[string id] => Find(id) ?? throw new KeyNotFoundException($"No setting '{id}'");

		Client.ISetting Client.ISettings.this[string id] => this[id];

		Service.ISetting Service.ISettings.this[string id] => this[id];

		/// <summary>
		/// Sets a value over the default; an id not defined yet becomes a text setting.
		/// </summary>
		public HostSetting SetValue(string id, string value)
		{
			var setting = Find(id);
			if (setting == null)
			{
				setting = new HostSetting(id, "Text");
				_settings.Add(setting);
			}

			setting.Value = value;
			return setting;
		}

		/// <summary>
		/// Raises SettingBrowsing for the setting, as pressing its browse button does. Unless the
		/// browse was cancelled, a NewValue becomes the setting's value.
		/// </summary>
		public SettingBrowsingEventArgs Browse(string id, Client.IContext context)
		{
			var setting = this[id];
			var args = new SettingBrowsingEventArgs(this, setting, context);

			SettingBrowsing?.Invoke(this, args);

			if (!args.Cancel && args.NewValue != null)
			{
				setting.Value = args.NewValue;
			}

			return args;
		}

		void Client.ISettings.AddTextSetting(string id, string name, string description, ConnectorTextBoxValidations validation, string default_value, string placeholder_text)
		{
			Define(id, "Text", name, description, default_value).PlaceholderText = placeholder_text;
		}

		void Service.ISettings.AddTextSetting(string id, string name, string description, TextBoxValidations validation, string default_value)
		{
			Define(id, "Text", name, description, default_value);
		}

		void Client.ISettings.AddPasswordSetting(string id, string name, string description)
		{
			Define(id, "Password", name, description, null);
		}

		void Service.ISettings.AddPasswordSetting(string id, string name, string description, string default_value)
		{
			Define(id, "Password", name, description, default_value);
		}

		void Client.ISettings.AddBrowseSetting(string id, string name, string description, ConnectorBrowseButtons buttons, ConnectorEditModes edit_mode)
		{
			Define(id, "Browse", name, description, null);
		}

		void Client.ISettings.AddListSetting(string id, string name, string description, ConnectorEditModes edit_mode, string default_value, string[] values, string extra_text_1, string extra_text_2)
		{
			Define(id, "List", name, description, default_value).Values = values;
		}

		void Service.ISettings.AddListSetting(string id, string name, string description, string default_value, string[] values)
		{
			Define(id, "List", name, description, default_value).Values = values;
		}

		void Client.ISettings.AddCheckBoxSetting(string id, string name, string description, string checked_value, string unchecked_value, bool default_checked)
		{
			DefineCheckBox(id, name, description, checked_value, unchecked_value, default_checked);
		}

		void Service.ISettings.AddCheckBoxSetting(string id, string name, string description, string checked_value, string unchecked_value, bool default_checked)
		{
			DefineCheckBox(id, name, description, checked_value, unchecked_value, default_checked);
		}

		private void DefineCheckBox(string id, string name, string description, string checked_value, string unchecked_value, bool default_checked)
		{
			var setting = Define(id, "CheckBox", name, description, default_checked ? checked_value : unchecked_value);
			setting.CheckedValue = checked_value;
			setting.UncheckedValue = unchecked_value;
		}

		/// <summary>
		/// A setting defined again, or set before it was defined, keeps its value.
		/// </summary>
		private HostSetting Define(string id, string kind, string name, string description, string default_value)
		{
			var setting = Find(id);
			var is_new = setting == null;

			if (is_new)
			{
				setting = new HostSetting(id, kind);
				_settings.Add(setting);
			}

			setting.Kind = kind;
			setting.Name = name;
			setting.Description = description;
			setting.DefaultValue = default_value ?? "";

			if (is_new)
			{
				setting.Value = setting.DefaultValue;
			}

			return setting;
		}

		private HostSetting Find(string id)
		{
			return _settings.FirstOrDefault(setting => string.Equals(setting.Id, id, StringComparison.OrdinalIgnoreCase));
		}
	}
}
